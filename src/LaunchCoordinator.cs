using System;

namespace ObmeMex;

/// <summary>
/// Decides what a check result leads to: at startup the client starts, after an install when one is
/// chosen; while the client runs a chosen update waits in Policy until the client closes.
/// </summary>
internal sealed class LaunchCoordinator
{
    private readonly Func<UpdatePlan, bool, UpdateChoice> ask;
    private readonly Action<UpdatePlan> install;
    private readonly Action startNative;
    private readonly Action waitNotice;
    private readonly Action requestNormalClose;

    internal LaunchCoordinator(Func<UpdatePlan, bool, UpdateChoice> askUpdate, Action<UpdatePlan> installPlan, Action requestNative, Action notice, Action requestClose)
    {
        ask = askUpdate;
        install = installPlan;
        startNative = requestNative;
        waitNotice = notice;
        requestNormalClose = requestClose;
    }

    internal UpdatePolicy Policy { get; } = new();

    /// <summary>
    /// A null plan (failed or timed-out check) counts as nothing to install.
    /// </summary>
    internal void Checked(UpdatePlan? plan, bool atStartup, bool nativeRunning)
    {
        if (plan is null || plan.ChangedCount == 0)
        {
            if (atStartup) { startNative(); }
            return;
        }
        UpdateChoice choice = ask(plan, nativeRunning);
        if (atStartup)
        {
            // Install starts the client once it is done.
            if (choice == UpdateChoice.Later) { startNative(); } else { install(plan); }
            return;
        }
        if (choice == UpdateChoice.Later) { return; }
        Policy.Pending = plan;
        if (choice == UpdateChoice.RestartNow) { requestNormalClose(); } else { waitNotice(); }
    }

    /// <summary>
    /// Installs the pending plan, if any, after the client exits; false when nothing was pending.
    /// </summary>
    internal bool NativeClosed()
    {
        UpdatePlan? plan = Policy.Pending;
        if (plan is null) { return false; }
        Policy.Pending = null;
        install(plan);
        return true;
    }
}
