using System;
using System.IO;
using System.Windows.Forms;

namespace ObmeMex;

internal static class Program
{
    /// <summary>
    /// Started as Actualizeaza-MelroVio.exe it opens the updater window; under any other name it checks
    /// for updates and starts the client.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool automatic = !string.Equals(Path.GetFileNameWithoutExtension(Application.ExecutablePath), "Actualizeaza-MelroVio", StringComparison.OrdinalIgnoreCase);
        Application.Run(new LauncherContext(AppDomain.CurrentDomain.BaseDirectory, automatic));
    }
}
