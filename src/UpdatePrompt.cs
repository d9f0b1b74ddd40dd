/*
 * Modal update question whose buttons close it through their DialogResult values, which AskUpdate
 * turns into an UpdateChoice. The question text, the button labels and whether Restart is shown
 * all depend on whether the client is running.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObmeMex;

internal sealed class UpdatePrompt : Form
{
    internal readonly Button Confirm = new();
    internal readonly Button Defer = new();
    internal readonly Button Restart = new();

    internal UpdatePrompt(int changed, bool nativeRunning)
    {
        Text = "MelroVio Beta 2 — actualizare disponibilă";
        AccessibleName = Text;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(820, 190);
        MinimumSize = new Size(750, 230);
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Font;

        // The changed-file count is inserted into whichever question applies.
        Label question = new()
        {
            AutoSize = true,
            MaximumSize = new Size(770, 0),
            Text = nativeRunning
                ? "Sunt disponibile actualizări pentru " + changed + " fișiere. Poți cere repornirea normală acum sau poți aștepta să închizi tu jocul și MelroVio. Nicio aplicație nu este oprită forțat."
                : "Sunt disponibile actualizări pentru " + changed + " fișiere. Le instalezi acum, înainte să pornească MelroVio?"
        };
        FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Bottom };
        Confirm.Text = nativeRunning ? "Actualizează la în&chiderea normală" : "&Da, actualizează";
        // Access names drop the ampersand that marks the mnemonic key.
        Confirm.AccessibleName = Confirm.Text.Replace("&", "");
        Confirm.DialogResult = DialogResult.Yes;
        Confirm.AutoSize = true;
        Confirm.TabIndex = 0;
        Defer.Text = nativeRunning ? "&Mai târziu" : "&Pornește fără actualizare";
        Defer.AccessibleName = Defer.Text.Replace("&", "");
        Defer.DialogResult = DialogResult.No;
        Defer.AutoSize = true;
        Restart.Text = "Actualizează și &repornește acum";
        Restart.AccessibleName = "Actualizează și repornește acum";
        Restart.DialogResult = DialogResult.Retry;
        Restart.AutoSize = true;
        Restart.TabIndex = 1;
        // Restart is offered only while the client is running; otherwise only Confirm and Defer
        // show.
        Restart.Visible = nativeRunning;
        // Restart sits between Confirm and Defer, so Defer takes tab 2 after Restart.
        Defer.TabIndex = 2;
        actions.Controls.Add(Confirm);
        actions.Controls.Add(Restart);
        actions.Controls.Add(Defer);
        // Row 0 gives the question all spare height, and row 1 sizes to the button strip.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 2, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(question);
        layout.Controls.Add(actions);
        Controls.Add(layout);
        // Enter chooses Confirm (Yes) and Escape chooses Defer (No); closing through the title bar
        // yields Cancel, which AskUpdate treats the same as Defer.
        AcceptButton = Confirm;
        CancelButton = Defer;
        Shown += (_, _) => Confirm.Focus();
    }
}
