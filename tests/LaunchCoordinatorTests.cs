/*
 * Drives LaunchCoordinator with callbacks that only record their names in calls, so each test
 * asserts the exact order of decisions. Startup and running cases are kept apart, and the last
 * test checks NativeLaunchGuard's order.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ObmeMex.Tests;

public sealed class LaunchCoordinatorTests
{
    /// <summary>
    /// A one-file plan; its hash is never checked, because install is only recorded.
    /// </summary>
    private static readonly UpdatePlan Changes = new([new KeyValuePair<string, string>("MelroVioClient.exe", new string('0', 64))]);
    private readonly List<string> calls = [];

    /// <summary>
    /// The ask callback records "ask3" when the client is running and "ask2" otherwise, so a test
    /// can tell which case was offered.
    /// </summary>
    private LaunchCoordinator Coordinator(UpdateChoice choice) => new(
        (_, running) => { calls.Add(running ? "ask3" : "ask2"); return choice; },
        _ => calls.Add("install"),
        () => calls.Add("start"),
        () => calls.Add("notice"),
        () => calls.Add("close"));

    [Fact]
    public void StartupWithoutPlanOrChangesStartsTheClient()
    {
        LaunchCoordinator coordinator = Coordinator(UpdateChoice.WhenClosed);
        // A null plan and an empty plan both mean no changes, so each startup check only starts
        // the client.
        coordinator.Checked(null, true, false);
        coordinator.Checked(new UpdatePlan([]), true, false);

        Assert.Equal(["start", "start"], calls);
    }

    [Theory]
    [InlineData((int)UpdateChoice.WhenClosed, "install")]
    [InlineData((int)UpdateChoice.Later, "start")]
    public void StartupChangesAreOfferedWithTwoChoices(int choice, string then)
    {
        LaunchCoordinator coordinator = Coordinator((UpdateChoice)choice);
        // At startup any choice other than Later installs instead of starting, and nothing is left
        // pending.
        coordinator.Checked(Changes, true, false);

        Assert.Equal(["ask2", then], calls);
        Assert.Null(coordinator.Policy.Pending);
    }

    [Theory]
    [InlineData((int)UpdateChoice.WhenClosed, "notice")]
    [InlineData((int)UpdateChoice.RestartNow, "close")]
    public void ChangesWhileRunningWaitForTheClientToClose(int choice, string then)
    {
        LaunchCoordinator coordinator = Coordinator((UpdateChoice)choice);
        // While running, both WhenClosed and RestartNow store the plan as pending and then either
        // show the notice or request a close.
        coordinator.Checked(Changes, false, true);

        Assert.Equal(["ask3", then], calls);
        Assert.Same(Changes, coordinator.Policy.Pending);
        // The first NativeClosed installs and clears the pending plan; a second one finds nothing.
        Assert.True(coordinator.NativeClosed());
        Assert.Equal(["ask3", then, "install"], calls);
        Assert.Null(coordinator.Policy.Pending);
        Assert.False(coordinator.NativeClosed());
    }

    [Fact]
    public void LaterOrNoChangesWhileRunningLeaveNothingPending()
    {
        LaunchCoordinator coordinator = Coordinator(UpdateChoice.Later);
        // Later stores nothing, and an empty plan is not even offered, so only one ask is
        // recorded.
        coordinator.Checked(Changes, false, true);
        coordinator.Checked(new UpdatePlan([]), false, true);

        Assert.Equal(["ask3"], calls);
        Assert.False(coordinator.NativeClosed());
    }

    [Fact]
    public void GuardRecoversBeforeStartingAndDoesNotStartWhenRecoveryFails()
    {
        NativeLaunchGuard.Run(false, () => calls.Add("recover"), () => calls.Add("start"));
        // When recovery throws, start is never called, so the calls list still ends at the first
        // run's "start".
        Assert.Throws<IOException>(() => NativeLaunchGuard.Run(true, () => throw new IOException(), () => calls.Add("start")));

        Assert.Equal(["recover", "start"], calls);
    }
}
