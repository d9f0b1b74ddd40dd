/*
 * Declares the stream source contract and the updater window shown in non-automatic mode. The
 * window offers four choices: update then launch, only update, launch the installed copy, or
 * close. Each update runs a fresh UpdateEngine on a background worker and posts status messages to
 * the text box. While an update runs, every button is disabled and closing is refused. The launch
 * callback comes from the owner, which may close this form once a client starts.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ObmeMex;

public interface IUpdateSource
{
    /// <summary>
    /// Returns a readable stream for a path relative to the update source.
    /// </summary>
    Stream Open(string relativeUrl);
}

internal sealed class UpdaterForm : Form
{
    private readonly string folder;
    private readonly Action launch;
    private readonly Button updateStart = new();
    private readonly Button updateOnly = new();
    private readonly Button offlineStart = new();
    private readonly Button close = new();
    private readonly TextBox status = new();
    /// <summary>
    /// True from the start of an update until its completion handler runs; while true, FormClosing
    /// cancels any close.
    /// </summary>
    private bool busy;

    internal UpdaterForm(string installedFolder, Action launchClient)
    {
        folder = installedFolder;
        launch = launchClient;
        Text = "MelroVio Beta 2 — actualizare";
        AccessibleName = Text;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 380);
        ClientSize = new Size(720, 390);
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Font;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 6
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Row 1 gives the status box all spare height, and rows 2 through 5 size to the four
        // buttons.
        for (int row = 2; row < layout.RowCount; row++) { layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
        Label intro = new()
        {
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            Text = "Actualizează numai fișierele necesare. Conturile, profilurile și setările tale sunt păstrate. Închide MelroVio înainte de instalare.",
            Margin = new Padding(0, 0, 0, 12)
        };
        status.Multiline = true;
        status.ReadOnly = true;
        status.Dock = DockStyle.Fill;
        status.ScrollBars = ScrollBars.Vertical;
        status.AccessibleName = "Starea actualizării";
        status.Text = "Folder MelroVio: " + folder + Environment.NewLine + "Alege actualizarea sau pornește copia instalată fără internet.";
        // The status box follows the four buttons, which take tabs 0 to 3, in the tab order.
        status.TabIndex = 4;
        SetButton(updateStart, "&Actualizează și pornește MelroVio", 0);
        SetButton(updateOnly, "Doar act&ualizează", 1);
        SetButton(offlineStart, "&Pornește copia instalată (fără actualizare)", 2);
        SetButton(close, "În&chide", 3);
        updateStart.Click += (_, _) => BeginUpdate(start: true);
        updateOnly.Click += (_, _) => BeginUpdate(start: false);
        // Launches without updating, through the owner's callback.
        offlineStart.Click += (_, _) => launch();
        close.Click += (_, _) => Close();
        layout.Controls.Add(intro);
        layout.Controls.Add(status);
        layout.Controls.Add(updateStart);
        layout.Controls.Add(updateOnly);
        layout.Controls.Add(offlineStart);
        layout.Controls.Add(close);
        Controls.Add(layout);
        AcceptButton = updateStart;
        CancelButton = close;
        Shown += (_, _) => updateStart.Focus();
        FormClosing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Așteaptă terminarea actualizării. Fișierele trebuie verificate și salvate complet.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
    }

    private static void SetButton(Button button, string text, int tab)
    {
        button.Text = text;
        button.AccessibleName = text.Replace("&", "");
        button.AutoSize = true;
        button.Dock = DockStyle.Top;
        button.TabIndex = tab;
        button.Margin = new Padding(0, 8, 0, 0);
    }

    private void SetBusy(bool value)
    {
        busy = value;
        // Disables every button including Close, so no second update or launch can start until
        // completion.
        updateStart.Enabled = updateOnly.Enabled = offlineStart.Enabled = close.Enabled = !value;
    }

    private void BeginUpdate(bool start)
    {
        SetBusy(true);
        BackgroundWorker worker = new();
        worker.DoWork += (_, e) =>
        {
            // Each run builds its own engine; Run returns the installed file count and, since it
            // runs off the UI thread, reports progress through BeginInvoke.
            e.Result = new UpdateEngine(folder, new HttpsSource()).Run(message => BeginInvoke(new Action(() => status.Text = message)));
        };
        worker.RunWorkerCompleted += (_, e) =>
        {
            // busy is cleared before any launch, so if the launch callback closes this form, the
            // FormClosing guard does not cancel it.
            SetBusy(false);
            worker.Dispose();
            if (e.Error is not null)
            {
                status.Text = "Actualizarea nu s-a încheiat. " + e.Error.Message + Environment.NewLine + "Închide MelroVio și încearcă din nou. Poți porni copia instalată fără actualizare.";
                MessageBox.Show(this, status.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On failure the form stays open and focus returns to the update-and-start button
                // for a retry.
                updateStart.Focus();
                return;
            }
            // A result of zero means nothing needed installing; for example, a result of 3 is
            // reported as three installed files.
            status.Text = ((int)e.Result) == 0 ? "MelroVio Beta 2 este deja actualizat." : "Actualizare încheiată. Fișiere instalate: " + e.Result + ".";
            // With start set, the client is launched; otherwise the status text is focused and
            // selected so it can be read or copied.
            if (start) { launch(); return; }
            status.Focus();
            status.SelectAll();
        };
        worker.RunWorkerAsync();
    }
}
