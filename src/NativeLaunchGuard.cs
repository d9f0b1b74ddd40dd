using System;

namespace ObmeMex;

internal static class NativeLaunchGuard
{
    /// <summary>
    /// Restores the files of an unfinished update, then starts the client. When recovery throws the
    /// client is not started, and a visible window (keepVisibleUntilStarted) stays open, since only
    /// start closes it.
    /// </summary>
    internal static void Run(bool keepVisibleUntilStarted, Action recover, Action start)
    {
        recover();
        start();
    }
}
