/*
 * Builds a throwaway folder of fake images to check how NativeRuntime.ClientPath chooses the
 * client, and starts a non-PE program to check AnyNativeRunning. Each test instance gets its own
 * temporary folder, and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ObmeMex.Tests;

public sealed class NativeRuntimeTests : IDisposable
{
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melrovio-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ClientPathTakesANativeImageAndNamesTheUpdaterWhenThereIsNone()
    {
        // With no image present, the error message names the updater program.
        IOException missing = Assert.Throws<IOException>(() => NativeRuntime.ClientPath(root));
        Assert.Contains("Actualizeaza-MelroVio.exe", missing.Message);

        // A managed MelroVioClient.exe is passed over for a native MelroVio.exe; once
        // MelroVioClient.exe is native it is chosen instead.
        WriteImage("MelroVioClient.exe", managed: true);
        WriteImage("MelroVio.exe", managed: false);
        Assert.Equal(Path.Combine(root, "MelroVio.exe"), NativeRuntime.ClientPath(root));

        WriteImage("MelroVioClient.exe", managed: false);
        Assert.Equal(Path.Combine(root, "MelroVioClient.exe"), NativeRuntime.ClientPath(root));

        // With only a managed MelroVio.exe left, no client is found.
        WriteImage("MelroVio.exe", managed: true);
        File.Delete(Path.Combine(root, "MelroVioClient.exe"));
        Assert.Contains("Actualizeaza-MelroVio.exe", Assert.Throws<IOException>(() => NativeRuntime.ClientPath(root)).Message);
    }

    [Fact]
    public void AClientWhoseImageIsNoPortableExecutableCountsAsRunning()
    {
        string client = Path.Combine(root, "MelroVioClient");
        // A copy of sleep under the client's name is a running client whose file is not a PE
        // image.
        File.Copy("/bin/sleep", client);
        using Process process = Process.Start(new ProcessStartInfo(client, "30") { UseShellExecute = false })!;
        try
        {
            Assert.True(NativeRuntime.AnyNativeRunning());
        }
        finally
        {
            // Kill then wait, so the process has exited before Dispose deletes the folder.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// A PE32 image whose CLR header entry is set for a managed build and zero for a native one.
    /// </summary>
    private void WriteImage(string name, bool managed)
    {
        byte[] image = new byte[512];
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        // e_lfanew points to the PE signature at 0x40; 0x10B at 0x58 is the PE32 optional-header
        // magic.
        image[0x3C] = 0x40;
        image[0x40] = (byte)'P';
        image[0x41] = (byte)'E';
        image[0x58] = 0x0B;
        image[0x59] = 0x01;
        // The CLR runtime header is data directory 14 (14 × 8 = 112), which begins 96 bytes into
        // the PE32 optional header, after the 4-byte signature and 20-byte file header.
        image[0x40 + 24 + 96 + 112] = (byte)(managed ? 1 : 0);
        File.WriteAllBytes(Path.Combine(root, name), image);
    }
}
