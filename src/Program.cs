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
        string program = Application.ExecutablePath;
        bool automatic = !string.Equals(Path.GetFileNameWithoutExtension(program), "Actualizeaza-MelroVio", StringComparison.OrdinalIgnoreCase);
        Application.Run(new LauncherContext(Path.GetDirectoryName(program)!, automatic));
    }
}
