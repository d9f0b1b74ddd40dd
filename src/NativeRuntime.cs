/*
 * Tells a native Windows executable from a managed .NET one by reading its PE headers. It uses
 * that test to pick the client executable to launch and to detect a native client that is already
 * running. ClientPath and AnyNativeRunning both rely on IsManaged, which throws on malformed
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ObmeMex;

internal static class NativeRuntime
{
    /// <summary>
    /// Checks the MZ signature, follows e_lfanew at 0x3C to the PE signature, and reads the
    /// optional-header magic; a nonzero CLI header directory entry means the file is managed.
    /// </summary>
    internal static bool IsManaged(string path)
    {
        using BinaryReader reader = new(File.OpenRead(path));
        if (reader.BaseStream.Length < 128 || reader.ReadUInt16() != 0x5A4D)
        {
            throw new InvalidDataException("Executabil MelroVio invalid.");
        }

        reader.BaseStream.Position = 0x3C;
        uint lfanew = reader.ReadUInt32();
        // Files shorter than 256 bytes always fail here, because the bound goes negative.
        if (lfanew > reader.BaseStream.Length - 256)
        {
            throw new InvalidDataException("Antet MelroVio invalid.");
        }

        reader.BaseStream.Position = lfanew;
        if (reader.ReadUInt32() != 0x00004550)
        {
            throw new InvalidDataException("Antet MelroVio invalid.");
        }

        reader.BaseStream.Position = lfanew + 24;
        ushort magic = reader.ReadUInt16();
        // Data directories start 112 bytes into a PE32+ optional header and 96 bytes into a PE32
        // one; another 112 bytes skips fourteen 8-byte entries to reach the CLI header's address.
        reader.BaseStream.Position = lfanew + 24 + (magic == 0x020B ? 112 : magic == 0x010B ? 96 : throw new InvalidDataException("Executabil MelroVio necunoscut.")) + 112;
        return reader.ReadUInt32() != 0;
    }

    /// <summary>
    /// Prefers MelroVioClient.exe and falls back to MelroVio.exe, accepting only a native build; a
    /// managed file with either name is skipped.
    /// </summary>
    internal static string ClientPath(string root)
    {
        string native = Path.Combine(root, "MelroVioClient.exe");
        if (File.Exists(native) && !IsManaged(native))
        {
            return native;
        }

        string previous = Path.Combine(root, "MelroVio.exe");
        if (File.Exists(previous) && !IsManaged(previous))
        {
            return previous;
        }

        throw new IOException("Clientul MelroVioClient.exe lipsește. Deschide Actualizeaza-MelroVio.exe pentru a încheia instalarea.");
    }

    internal static bool AnyNativeRunning()
    {
        foreach (string name in new[] { "MelroVioClient", "MelroVio" })
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // The launcher's own process is skipped in case it carries one of these names.
                    if (process.HasExited || process.Id == Process.GetCurrentProcess().Id)
                    {
                        continue;
                    }

                    // A process whose module cannot be read or parsed counts as running, so a
                    // launch is refused rather than doubled; a process that exits meanwhile throws
                    // InvalidOperationException and is skipped.
                    try
                    {
                        if (!IsManaged(process.MainModule!.FileName))
                        {
                            return true;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        return true;
                    }
                    catch (IOException)
                    {
                        return true;
                    }
                    catch (InvalidDataException)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }
}
