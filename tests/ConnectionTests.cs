/*
 * Lists this process's own loopback TCP sessions with OwnedConnection.Sessions and feeds them to
 * ConnectionEdges. A second listener supplies a session to another port that must not be counted.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ObmeMex.Tests;

/// <summary>
/// Reads this process's own loopback sessions through the iphlpapi stand-in beside the program.
/// </summary>
public sealed class ConnectionTests
{
    [Fact]
    public void SessionsSeesOwnSessionToTheServerPortOnlyAndEdgesFollowNewOnes()
    {
        // Port 0 lets the system pick free ports; the second listener exists only to hold a
        // session the filter must drop.
        TcpListener server = new(IPAddress.Loopback, 0);
        TcpListener other = new(IPAddress.Loopback, 0);
        server.Start();
        other.Start();
        try
        {
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            using TcpClient session = new();
            session.Connect(IPAddress.Loopback, port);
            using TcpClient elsewhere = new();
            elsewhere.Connect(IPAddress.Loopback, ((IPEndPoint)other.LocalEndpoint).Port);

            var sessions = OwnedConnection.Sessions(pid, IPAddress.Loopback, port);

            // Exactly one entry, the client socket's local endpoint, is expected.
            Assert.Equal([session.Client.LocalEndPoint], sessions);
            ConnectionEdges edges = new();
            // The first observation sees a new session; a fresh read of the same session is no
            // edge; an empty set is none either, but it clears the memory, so the old session
            // counts as new again.
            Assert.True(edges.Observe(sessions));
            Assert.False(edges.Observe(OwnedConnection.Sessions(pid, IPAddress.Loopback, port)));
            Assert.False(edges.Observe([]));
            Assert.True(edges.Observe(sessions));
        }
        finally
        {
            server.Stop();
            other.Stop();
        }
    }
}
