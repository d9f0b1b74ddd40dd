using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ObmeMex;

/// <summary>
/// Compares the install folder with the source's manifest (a line a file: its SHA-256, a space, and
/// its path relative to the folder) and installs what differs. Files the manifest does not name are
/// never touched.
/// </summary>
internal sealed class UpdateEngine
{
    private readonly string root;
    private readonly IUpdateSource source;
    private readonly string work;
    private readonly string journal;

    internal UpdateEngine(string folder, IUpdateSource updateSource)
    {
        root = folder;
        source = updateSource;
        work = Path.Combine(root, "_actualizare");
        journal = Path.Combine(work, "jurnal.txt");
    }

    internal UpdatePlan Check()
    {
        List<KeyValuePair<string, string>> files = [];
        using (StreamReader reader = new(source.Open("manifest.txt")))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (line.Trim().Length == 0) { continue; }
                int space = line.IndexOf(' ');
                if (space != 64 || line.Length == 65)
                {
                    throw new InvalidDataException("Lista fișierelor de actualizare este invalidă.");
                }
                string path = line.Substring(65).Trim(), hash = line.Substring(0, 64);
                string local = Local(path);
                if (!File.Exists(local) || !string.Equals(Hash(File.OpenRead(local)), hash, StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(new KeyValuePair<string, string>(path, hash));
                }
            }
        }
        return new UpdatePlan(files);
    }

    /// <summary>
    /// Downloads and verifies every file before installing any. The journal lists each installed path
    /// with the copy it replaced, so that RecoverInstalled can undo an apply that failed or was cut off;
    /// a finished apply removes it.
    /// </summary>
    internal void Apply(UpdatePlan plan, Action<string> progress)
    {
        string staging = Path.Combine(work, "descarcate");
        string backup = Path.Combine(work, "originale");
        if (Directory.Exists(staging)) { Directory.Delete(staging, true); }
        Directory.CreateDirectory(staging);
        for (int i = 0; i < plan.Files.Count; i++)
        {
            string staged = Path.Combine(staging, i.ToString());
            progress("Se descarcă " + plan.Files[i].Key + " (" + (i + 1) + " din " + plan.Files.Count + ")…");
            using (Stream download = source.Open(plan.Files[i].Key))
            using (FileStream target = File.Create(staged))
            {
                download.CopyTo(target);
            }
            if (!string.Equals(Hash(File.OpenRead(staged)), plan.Files[i].Value, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Fișierul " + plan.Files[i].Key + " descărcat nu corespunde. Nu s-a instalat nimic.");
            }
        }

        HashSet<string> recorded = File.Exists(journal) ? new(File.ReadAllLines(journal).Select(entry => entry.Substring(1))) : [];
        for (int i = 0; i < plan.Files.Count; i++)
        {
            string path = plan.Files[i].Key, local = Local(path);
            progress("Se instalează " + path + " (" + (i + 1) + " din " + plan.Files.Count + ")…");
            // A path already in the journal keeps the copy from before the earlier, unfinished apply.
            if (recorded.Add(path))
            {
                bool existed = File.Exists(local);
                if (existed)
                {
                    string saved = Path.Combine(backup, path);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    File.Copy(local, saved, true);
                }
                File.AppendAllText(journal, (existed ? "=" : "+") + path + Environment.NewLine);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            WriteInto(Path.Combine(staging, i.ToString()), local);
        }

        progress("Actualizare încheiată.");
        Directory.Delete(work, true);
    }

    /// <summary>
    /// Puts back the files that an unfinished apply replaced and removes those it added. Throws when
    /// a file cannot be restored; the journal then stays for the next try.
    /// </summary>
    internal void RecoverInstalled()
    {
        if (!File.Exists(journal))
        {
            if (Directory.Exists(work)) { Directory.Delete(work, true); }
            return;
        }
        foreach (string entry in File.ReadAllLines(journal))
        {
            string path = entry.Substring(1), local = Local(path);
            if (entry[0] == '=')
            {
                WriteInto(Path.Combine(work, "originale", path), local);
            }
            else if (File.Exists(local))
            {
                File.Delete(local);
            }
        }
        Directory.Delete(work, true);
    }

    internal int Run(Action<string> progress)
    {
        progress("Se caută actualizări…");
        UpdatePlan plan = Check();
        Apply(plan, progress);
        return plan.ChangedCount;
    }

    private string Local(string path) => Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));

    private static string Hash(Stream stream)
    {
        using (stream)
        using (SHA256 sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }

    /// <summary>
    /// Writes into the existing file rather than replacing it, so it keeps its mode (File.Copy and
    /// File.Move would give it the source's under Mono).
    /// </summary>
    private static void WriteInto(string from, string to)
    {
        using FileStream source = File.OpenRead(from);
        using FileStream target = new(to, FileMode.Create, FileAccess.Write);
        source.CopyTo(target);
    }
}
