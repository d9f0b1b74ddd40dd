/*
 * Serves published files and a manifest built from them over a local HttpListener, then checks
 * planning, installing, a failed download and recovery after an interrupted install. Each test
 * starts from a folder with one changed file, one file missing, one current file and one user
 * file. Changing served after Check makes a download differ from the hash that Check planned with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace ObmeMex.Tests;

/// <summary>
/// Runs UpdateEngine through HttpsSource against an HTTP listener on the address of the tests'
/// App.config, over an install folder with a changed, a missing, a current and a user file.
/// </summary>
public sealed class UpdateEngineTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "melrovio-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Path to content; the manifest is computed from this on each request unless a test stores its
    /// own manifest.txt.
    /// </summary>
    private readonly Dictionary<string, byte[]> served = [];
    private readonly HttpListener listener = new();

    public UpdateEngineTests()
    {
        // MelroVioClient.exe differs from the published copy, curent.dat matches it,
        // date/harta.dat is missing, and profil.ini is absent from the manifest.
        Directory.CreateDirectory(Path.Combine(root, "date"));
        File.WriteAllText(Path.Combine(root, "MelroVioClient.exe"), "client vechi");
        File.WriteAllText(Path.Combine(root, "curent.dat"), "curent");
        File.WriteAllText(Path.Combine(root, "date", "profil.ini"), "al utilizatorului");
        Publish("MelroVioClient.exe", "client nou");
        Publish("curent.dat", "curent");
        Publish("date/harta.dat", "harta noua");
        // Must match the UpdateAddress setting that HttpsSource reads.
        listener.Prefixes.Add("http://127.0.0.1:8766/");
        listener.Start();
        // A background thread does not keep the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // Closing makes GetContext throw, which ends Serve.
        listener.Close();
        Directory.Delete(root, true);
    }

    [Fact]
    public void CheckPlansChangedAndMissingFilesAndApplyInstallsThemKeepingModeAndUserFiles()
    {
        // The executable bit set here is checked after Apply, because WriteInto overwrites in
        // place.
        Assert.Equal(0, Shell("chmod 755 '" + Path.Combine(root, "MelroVioClient.exe") + "'"));
        UpdateEngine engine = new(root, new HttpsSource());
        UpdatePlan plan = engine.Check();
        // Sorted, since the plan follows the manifest, which follows dictionary order.
        Assert.Equal(["MelroVioClient.exe", "date/harta.dat"], plan.Files.Select(file => file.Key).OrderBy(path => path, StringComparer.Ordinal));

        engine.Apply(plan, _ => { });

        Assert.Equal("client nou", File.ReadAllText(Path.Combine(root, "MelroVioClient.exe")));
        Assert.Equal("harta noua", File.ReadAllText(Path.Combine(root, "date", "harta.dat")));
        Assert.Equal("al utilizatorului", File.ReadAllText(Path.Combine(root, "date", "profil.ini")));
        Assert.Equal(0, Shell("test -x '" + Path.Combine(root, "MelroVioClient.exe") + "'"));
        // A second Run finds nothing changed, and its empty Apply only removes the work folder.
        Assert.Equal(0, engine.Run(_ => { }));
    }

    [Fact]
    public void CorruptDownloadInstallsNothing()
    {
        UpdateEngine engine = new(root, new HttpsSource());
        UpdatePlan plan = engine.Check();
        // The manifest was already hashed at Check, so this download fails verification before any
        // file is installed or journaled.
        served["date/harta.dat"] = Encoding.UTF8.GetBytes("stricat");

        Assert.Throws<InvalidDataException>(() => engine.Apply(plan, _ => { }));
        // With no journal, recovery only deletes the work folder.
        engine.RecoverInstalled();

        Assert.Equal("client vechi", File.ReadAllText(Path.Combine(root, "MelroVioClient.exe")));
        Assert.False(File.Exists(Path.Combine(root, "date", "harta.dat")));
    }

    [Fact]
    public void RecoveryAfterCutOffApplyRestoresReplacedFilesAndRemovesAddedOnes()
    {
        UpdateEngine engine = new(root, new HttpsSource());
        UpdatePlan plan = engine.Check();
        int installing = 0;

        Assert.Throws<IOException>(() => engine.Apply(plan, message =>
        {
            // Throwing on the second install message leaves the first file installed and journaled
            // and the second untouched.
            if (message.StartsWith("Se instalează") && ++installing == 2) { throw new IOException("întrerupt"); }
        }));
        Assert.Equal("client nou", File.ReadAllText(Path.Combine(root, "MelroVioClient.exe")));
        // A new engine shows that recovery depends only on the journal on disk.
        new UpdateEngine(root, new HttpsSource()).RecoverInstalled();

        Assert.Equal("client vechi", File.ReadAllText(Path.Combine(root, "MelroVioClient.exe")));
        Assert.False(File.Exists(Path.Combine(root, "date", "harta.dat")));
        // The work folder is gone too, and no other entries were added.
        Assert.Equal(["MelroVioClient.exe", "curent.dat", "date"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
    }

    [Fact]
    public void BadManifestFailsTheCheck()
    {
        // No space at position 64, so Check rejects the line.
        served["manifest.txt"] = Encoding.UTF8.GetBytes("nu este o listă\n");

        Assert.Throws<InvalidDataException>(() => new UpdateEngine(root, new HttpsSource()).Check());
    }

    private void Publish(string path, string content) => served[path] = Encoding.UTF8.GetBytes(content);

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            // Unescaped so that a request for date/harta.dat matches its key.
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
            byte[]? body = path == "manifest.txt" && !served.ContainsKey(path) ? Manifest() : served.TryGetValue(path, out byte[] file) ? file : null;
            // An unknown path gets 404 with an empty body.
            context.Response.StatusCode = body is null ? 404 : 200;
            context.Response.OutputStream.Write(body ?? [], 0, body?.Length ?? 0);
            context.Response.Close();
        }
    }

    private byte[] Manifest()
    {
        using SHA256 sha = SHA256.Create();
        // Each line is uppercase hex SHA-256, a space, the path, then a newline, as Check parses
        // it.
        return Encoding.UTF8.GetBytes(string.Concat(served.Select(file => BitConverter.ToString(sha.ComputeHash(file.Value)).Replace("-", "") + " " + file.Key + "\n")));
    }

    private static int Shell(string command)
    {
        using Process process = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false })!;
        // A zero exit code means the shell command succeeded.
        process.WaitForExit();
        return process.ExitCode;
    }
}
