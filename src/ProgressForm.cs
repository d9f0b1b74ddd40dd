/*
 * Status window shown while an update is applied. It refuses to close until the owner sets
 * AllowClose, and SetStatus replaces the text, so it must run on the form's thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObmeMex;

internal sealed class ProgressForm : Form
{
    private readonly TextBox status = new();
    internal bool AllowClose;

    internal ProgressForm()
    {
        Text = "MelroVio Beta 2 — actualizare";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(600, 140);
        status.Multiline = true;
        status.ReadOnly = true;
        status.Dock = DockStyle.Fill;
        status.AccessibleName = "Starea actualizării";
        status.Text = "Se pregătesc fișierele necesare…";
        Controls.Add(status);
        FormClosing += (_, e) => e.Cancel = !AllowClose;
    }

    internal void SetStatus(string message) => status.Text = message;
}
