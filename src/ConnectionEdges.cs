using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ObmeMex;

internal sealed class ConnectionEdges
{
    private HashSet<IPEndPoint> previous = [];

    /// <summary>
    /// True when a session is present that the previous observation did not see.
    /// </summary>
    internal bool Observe(IEnumerable<IPEndPoint> sessions)
    {
        HashSet<IPEndPoint> current = new(sessions);
        bool edge = current.Any(session => !previous.Contains(session));
        previous = current;
        return edge;
    }
}
