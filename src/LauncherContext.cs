/*
 * Runs the launcher's message loop without a main window. In automatic mode it starts an update
 * check at once; otherwise it shows the updater form. It then starts the client process and
 * watches it. A half-second timer polls the child: it notices when the child exits, reminds the
 * user when a requested close lags, and starts a new check when the connection observer reports a
 * change. Background checks report to the coordinator, which calls back into AskUpdate, Install,
 * RequestNative, WaitNotice and RequestNormalClose. A generation counter discards check results
 * that arrive after a timeout or after Finish.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace ObmeMex;

internal sealed class LauncherContext : ApplicationContext
{
    private readonly string root;
    private readonly UpdateEngine engine;
    private readonly LaunchCoordinator coordinator;
    private readonly ConnectionEdges edges = new();
    private readonly Timer pulse = new();
    private readonly Control dispatcher = new();
    private System.Diagnostics.Process? child;
    private UpdaterForm? explicitForm;
    private bool checking;
    private bool startup;
    /// <summary>
    /// Set when a non-startup check is requested while another check runs or the launcher is
    /// closing; the running check's completion replays it once, if the client is still alive.
    /// </summary>
    private bool queuedConnection;
    private bool closing;
    private bool interacting;
    /// <summary>
    /// Bumped by each new check, by the startup timeout and by Finish; a completed check acts only
    /// if its ticket still equals this value.
    /// </summary>
    private int generation;
    private DateTime deadline;
    /// <summary>
    /// MaxValue means no close reminder is pending; RequestNormalClose sets it two seconds ahead.
    /// </summary>
    private DateTime closeInstructionDeadline = DateTime.MaxValue;

    internal LauncherContext(string folder, bool automatic)
    {
        root = folder;
        engine = new UpdateEngine(root, new HttpsSource());
        dispatcher.Visible = false;
        // Reading Handle forces the hidden control's window handle to be created here, before the
        // timer starts.
        _ = dispatcher.Handle;
        coordinator = new LaunchCoordinator(AskUpdate, Install, RequestNative, WaitNotice, RequestNormalClose);
        pulse.Interval = 500;
        pulse.Tick += Tick;
        pulse.Start();
        if (automatic)
        {
            startup = true;
            // A one-millisecond, one-shot timer starts the first check from the message loop
            // rather than from the constructor; it stops and disposes itself on its first tick.
            Timer first = new() { Interval = 1 };
            first.Tick += (_, _) => { first.Stop(); first.Dispose(); BeginCheck(true); };
            first.Start();
        }
        else
        {
            explicitForm = new UpdaterForm(root, RequestNative);
            // Closing the form ends the launcher only when no client was started; RequestNative
            // assigns child before it closes this form, so a launch keeps the loop alive.
            explicitForm.FormClosed += (_, _) => { explicitForm = null; if (child is null) { Finish(); } };
            explicitForm.Show();
        }
    }

    private void BeginCheck(bool atStartup)
    {
        if (checking || closing)
        {
            // Startup requests are dropped rather than queued; only connection-triggered requests
            // wait for a replay.
            if (!atStartup) { queuedConnection = true; }
            return;
        }
        checking = true;
        int ticket = ++generation;
        // Only startup checks get the six-second deadline that Tick enforces.
        if (atStartup) { deadline = DateTime.UtcNow.AddSeconds(6); }
        System.ComponentModel.BackgroundWorker worker = new();
        worker.DoWork += (_, e) => e.Result = engine.Check();
        worker.RunWorkerCompleted += (_, e) =>
        {
            checking = false;
            worker.Dispose();
            if (closing) { return; }
            // A stale ticket means Tick timed this check out or Finish ran, so the result is
            // discarded; for example, ticket 3 loses once Tick has bumped generation to 4.
            if (ticket == generation)
            {
                if (atStartup) { startup = false; }
                // A failed check is reported as a null plan; the last argument tells the
                // coordinator whether the client is still running.
                coordinator.Checked(e.Error is null ? (UpdatePlan?)e.Result : null, atStartup, child is not null && !child.HasExited);
            }
            // The queued replay runs even after a stale result, but only while the client is
            // alive; otherwise the flag stays set for a later check.
            if (queuedConnection && child is not null && !child.HasExited)
            {
                queuedConnection = false;
                BeginCheck(false);
            }
        };
        worker.RunWorkerAsync();
    }

    private void Tick(object? sender, EventArgs e)
    {
        // Timer ticks still arrive while a modal box or prompt is open, so all work is skipped
        // until that interaction ends.
        if (interacting || closing) { return; }
        // Startup timeout: after six seconds the coordinator is told there is no plan, and the
        // generation bump makes the late result be ignored.
        if (startup && checking && DateTime.UtcNow >= deadline)
        {
            startup = false;
            generation++;
            coordinator.Checked(null, true, false);
        }
        if (child is null) { return; }
        if (child.HasExited)
        {
            child.Dispose();
            child = null;
            closeInstructionDeadline = DateTime.MaxValue;
            // With the client gone, the launcher exits unless NativeClosed returns true or the
            // updater form is open.
            if (!coordinator.NativeClosed() && explicitForm is null) { Finish(); }
            return;
        }
        // Two seconds after a successful CloseMainWindow, a client that is still running gets the
        // manual close instruction once; resetting to MaxValue first prevents a repeat.
        if (DateTime.UtcNow >= closeInstructionDeadline)
        {
            closeInstructionDeadline = DateTime.MaxValue;
            CloseInstruction();
        }
        // Connection polling pauses while the coordinator's policy holds a pending item.
        if (coordinator.Policy.Pending is not null) { return; }
        try
        {
            // When Observe returns true for this child's sessions to the configured address on
            // port 4333, a non-startup check begins; the address comes from the ServerAddress app
            // setting, or from a fixed fallback when that setting is unset.
            if (edges.Observe(OwnedConnection.Sessions(child.Id, IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["ServerAddress"] ?? "203.0.113.10"), 4333)))
            {
                BeginCheck(false);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    private void RequestNative()
    {
        // Only one child is tracked at a time, so a live child makes this call a no-op.
        if (child is not null && !child.HasExited) { return; }
        try
        {
            // A native client that is already running blocks a second launch; if the updater form
            // is not open, the launcher then exits.
            if (NativeRuntime.AnyNativeRunning())
            {
                MessageBox.Show("MelroVio este deja deschis. Revino la fereastra existentă.", "MelroVio Beta 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (explicitForm is null) { Finish(); }
                return;
            }
            Action start = () =>
            {
                string client = NativeRuntime.ClientPath(root);
                // The edge observer is reset with an empty session set before the new child
                // starts.
                edges.Observe([]);
                // child must be assigned before explicitForm closes, so that the FormClosed
                // handler sees a child and skips Finish.
                child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(client) { WorkingDirectory = root, UseShellExecute = false });
                explicitForm?.Close();
            };
            // The guard receives whether the updater form is open, the recovery step and the start
            // action.
            NativeLaunchGuard.Run(explicitForm is not null, engine.RecoverInstalled, start);
        }
        catch (Exception ex)
        {
            MessageBox.Show("MelroVio nu a putut porni. " + ex.Message, "MelroVio Beta 2", MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (explicitForm is null) { Finish(); }
        }
    }

    private void Install(UpdatePlan plan)
    {
        ProgressForm progress = new();
        progress.Show();
        System.ComponentModel.BackgroundWorker worker = new();
        // Apply runs on the worker thread, so each status message is posted to the progress form
        // with BeginInvoke.
        worker.DoWork += (_, _) => engine.Apply(plan, message => progress.BeginInvoke(new Action(() => progress.SetStatus(message))));
        worker.RunWorkerCompleted += (_, e) =>
        {
            progress.AllowClose = true;
            progress.Close();
            worker.Dispose();
            // A failed install triggers recovery of the installed files; the launcher exits
            // without launching only if that recovery also throws.
            if (e.Error is not null)
            {
                MessageBox.Show("Actualizarea nu s-a încheiat. " + e.Error.Message, "MelroVio Beta 2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                try { engine.RecoverInstalled(); }
                catch (Exception recover)
                {
                    MessageBox.Show("Recuperarea fișierelor trebuie încheiată înainte de pornire. " + recover.Message, "MelroVio Beta 2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Finish();
                    return;
                }
            }
            // Both a success and a recovered failure go on to launch the client.
            RequestNative();
        };
        worker.RunWorkerAsync();
    }

    private UpdateChoice AskUpdate(UpdatePlan plan, bool nativeRunning)
    {
        interacting = true;
        try
        {
            using UpdatePrompt prompt = new(plan.ChangedCount, nativeRunning);
            // Confirm maps to WhenClosed and Restart to RestartNow; Defer, Escape or the close box
            // map to Later.
            return prompt.ShowDialog() switch { DialogResult.Yes => UpdateChoice.WhenClosed, DialogResult.Retry => UpdateChoice.RestartNow, _ => UpdateChoice.Later };
        }
        finally
        {
            interacting = false;
        }
    }

    private void RequestNormalClose()
    {
        if (child is null || child.HasExited) { return; }
        // CloseMainWindow only asks the window to close. True starts the two-second reminder;
        // false means there was no main window to ask, so the instruction shows at once. An
        // InvalidOperationException is ignored, and a Win32Exception also shows the instruction.
        try
        {
            if (child.CloseMainWindow())
            {
                closeInstructionDeadline = DateTime.UtcNow.AddSeconds(2);
            }
            else
            {
                CloseInstruction();
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
            CloseInstruction();
        }
    }

    private void CloseInstruction()
    {
        // interacting pauses Tick while the modal box is open; finally clears it even if showing
        // the box throws.
        interacting = true;
        try
        {
            MessageBox.Show("MelroVio este încă deschis. Dacă îți cere confirmarea închiderii, răspunde în fereastra lui. Dacă este în zona de notificare, deschide-l și alege ieșirea normală. Actualizarea rămâne pregătită și se va instala după închidere. Nu se oprește nimic forțat.", "MelroVio Beta 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            interacting = false;
        }
    }

    private void WaitNotice()
    {
        interacting = true;
        try
        {
            MessageBox.Show("Când termini, închide normal jocul și MelroVio. Actualizarea se va instala, apoi MelroVio va reporni. Nu se închide nimic automat.", "MelroVio Beta 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            interacting = false;
        }
    }

    private void Finish()
    {
        closing = true;
        // Bumping generation makes any check still running be ignored when it completes, and
        // closing blocks new checks.
        generation++;
        pulse.Stop();
        pulse.Dispose();
        dispatcher.Dispose();
        // ExitThread ends the message loop that runs this context.
        ExitThread();
    }
}
