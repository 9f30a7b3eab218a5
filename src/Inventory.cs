/*
 * Collects rows for each page of the program, such as drives, installed programs, startup entries,
 * processes, large files and broken shortcuts, from the file system, the registry, the process
 * list and the shell. Read picks one source per page, runs it and sorts the results. The file
 * scans share Walk, a lazy walker that stops on the cancellation token. Each source skips any item
 * that raises an access or I/O error instead of failing the whole page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace Purgo;

static class Inventory
{
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the largest unit is reached, so 1536
    /// gives "1,5" or "1.5" with the second unit, depending on culture. Negative input is clamped
    /// to zero.
    /// </summary>
    public static string Bytes(long value)
    {
        double number = Math.Max(0, value);
        string[] units = { "Б", "КиБ", "МиБ", "ГиБ", "ТиБ" };
        int index = 0;
        for (; number >= 1024 && index < units.Length - 1; number /= 1024, index++) ;
        return number.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[index];
    }

    public static List<Entry> Read(Page page, CancellationToken token)
    {
        // Any page not listed here, including Leftovers, gets the broken-shortcut scan. The
        // large-file and shortcut sources are lazy, so their work and any cancellation exception
        // happen inside ToList.
        IEnumerable<Entry> source = page switch
        {
            Page.Disk => Disks(),
            Page.Apps => RegistryEntries(false),
            Page.Startup => RegistryEntries(true).Concat(StartupFiles()),
            Page.Activity => Processes(),
            Page.LargeFiles => LargeFiles(token),
            _ => BrokenShortcuts(token),
        };

        // Rows without a size sort as -1, which puts them after every sized row. Ties are then
        // ordered by name.
        return source.OrderByDescending(row => row.Size ?? -1).ThenBy(row => row.Name).ToList();
    }

    static IEnumerable<Entry> Disks()
    {
        List<Entry> rows = new();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady) continue;
                // Size is the drive's total capacity. The free space goes into the description
                // text.
                rows.Add(new Entry(drive.Name, drive.VolumeLabel + " · свободно " + Bytes(drive.AvailableFreeSpace), drive.TotalSize, drive.RootDirectory.FullName));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return rows;
    }

    static IEnumerable<Entry> Processes()
    {
        List<Entry> rows = new();
        foreach (Process process in Process.GetProcesses())
        {
            // Every process object is disposed, including those whose fields throw because the
            // process has exited or access is denied.
            using (process)
            {
                try { rows.Add(new Entry(process.ProcessName, "PID " + process.Id, process.WorkingSet64, null)); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
        return rows;
    }

    static IEnumerable<Entry> RegistryEntries(bool startup)
    {
        List<Entry> rows = new();
        // Shared across both hives and both views, so a key seen in one place is not added twice.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // On 64-bit Windows both registry views are read, so 32-bit and 64-bit installs are both
        // listed.
        RegistryView[] views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Default };
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (RegistryView view in views)
        {
            string path = startup ? @"Software\Microsoft\Windows\CurrentVersion\Run" : @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? key = root.OpenSubKey(path);
                if (key == null) continue;
                if (startup)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        string? command = key.GetValue(name) as string;
                        // The startup key includes the hive, so the same entry in HKCU and HKLM
                        // shows twice. The same entry seen through both views of one hive shows
                        // once.
                        if (command != null && seen.Add(hive + "|" + name + "|" + command))
                            rows.Add(new Entry(name, command, null, null));
                    }
                    continue;
                }

                foreach (string subName in key.GetSubKeyNames())
                {
                    using RegistryKey? subKey = key.OpenSubKey(subName);
                    if (subKey == null) continue;
                    string? displayName = subKey.GetValue("DisplayName") as string;
                    string? version = subKey.GetValue("DisplayVersion") as string;
                    string? publisher = subKey.GetValue("Publisher") as string;
                    // The uninstall key has no hive, so one program registered under both hives is
                    // listed once. Entries without a DisplayName are skipped.
                    if (string.IsNullOrEmpty(displayName) || !seen.Add(subName + "|" + displayName + "|" + version)) continue;
                    long parsed;
                    // EstimatedSize is treated as KiB and turned into bytes, so 2048 becomes
                    // 2,097,152. The upper bound stops the multiply from overflowing, and zero or
                    // unparsable values leave the size null.
                    long? size = long.TryParse(Convert.ToString(subKey.GetValue("EstimatedSize")), out parsed) && parsed > 0 && parsed <= long.MaxValue / 1024 ? parsed * 1024L : null;
                    rows.Add(new Entry(displayName, string.Join(" · ", new[] { publisher, version }.Where(s => !string.IsNullOrEmpty(s))), size, null));
                }
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        return rows;
    }

    /// <summary>
    /// Walks depth-first using an explicit stack rather than recursion. It yields files as it finds
    /// them, so callers can stop early.
    /// </summary>
    internal static IEnumerable<FileInfo> Walk(string root, CancellationToken token)
    {
        if (string.IsNullOrEmpty(root)) yield break;
        Stack<string> pending = new();
        pending.Push(root);
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            FileSystemInfo[] infos;
            try
            {
                DirectoryInfo directory = new(pending.Pop());
                // Reparse points are skipped, both at the root and for children, so junctions and
                // symbolic links are never followed and cannot cause loops.
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                infos = directory.GetFileSystemInfos();
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (FileSystemInfo info in infos)
            {
                token.ThrowIfCancellationRequested();
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (info is DirectoryInfo) pending.Push(info.FullName);
                else if (info is FileInfo file) yield return file;
            }
        }
    }

    static IEnumerable<Entry> LargeFiles(CancellationToken token)
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (FileInfo file in Walk(root, token))
        {
            long size;
            try { size = file.Length; }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            // The threshold is decimal: 100,000,000 bytes, which Bytes shows as about 95,4 MiB.
            if (size >= 100L * 1000 * 1000)
                yield return new Entry(file.Name, file.DirectoryName, size, file.FullName);
        }
    }

    static string Folder(Environment.SpecialFolder value) => Environment.GetFolderPath(value);

    static IEnumerable<Entry> StartupFiles()
    {
        foreach (Environment.SpecialFolder location in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
        {
            string root = Folder(location);
            if (!Directory.Exists(root)) continue;
            string[] files;
            try { files = Directory.GetFiles(root); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (string file in files)
                if (!file.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    yield return new Entry(Path.GetFileName(file), root, null, file);
        }
    }

    static IEnumerable<Entry> BrokenShortcuts(CancellationToken token)
    {
        List<Entry> rows = new();
        // Passing true makes a missing ProgID throw, rather than return null.
        Type? shellType = Type.GetTypeFromProgID("WScript.Shell", true);
        dynamic shell = Activator.CreateInstance(shellType!);
        try
        {
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            foreach (FileInfo link in Walk(Folder(folder), token))
            {
                if (!link.Extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                    continue;
                dynamic shortcut = null;
                try
                {
                    shortcut = shell.CreateShortcut(link.FullName);
                    string target = Environment.ExpandEnvironmentVariables((string)shortcut.TargetPath ?? string.Empty);
                    // Only drive-letter paths like C:\... are checked. Empty, relative and UNC
                    // targets are skipped.
                    if (target.Length < 3 || target[1] != ':' || !Path.IsPathRooted(target)) continue;
                    if (new DriveInfo(Path.GetPathRoot(target)!).DriveType != DriveType.Fixed) continue;
                    // A shortcut is reported only when the target's parent folder still exists but
                    // the target itself does not. A target whose whole folder is gone is not
                    // listed. The row size is the length of the .lnk file.
                    if (Directory.Exists(Path.GetDirectoryName(target)!) && !File.Exists(target) && !Directory.Exists(target))
                        rows.Add(new Entry(link.Name, target, link.Length, link.FullName));
                }
                catch (COMException) { }
                catch (ArgumentException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        return rows;
    }
}
