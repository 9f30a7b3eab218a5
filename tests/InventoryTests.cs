/*
 * Checks Inventory.Read for each page against live system state. Registry entries under the
 * current user get a unique GUID tag, and filters keep only those rows; the finally blocks delete
 * every key and value created. Large-file tests build sparse files in the home folder plus a
 * symlink to a folder outside it, made with ln. Walk's cancellation and the Bytes size formatter
 * are also covered.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Purgo;
using Xunit;

public class InventoryTests
{
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void DisksListEachReadyDriveWithItsTotalSize()
    {
        var rows = Inventory.Read(Page.Disk, CancellationToken.None);
        var ready = DriveInfo.GetDrives().Where(drive => drive.IsReady).ToList();
        Assert.NotEmpty(ready);
        foreach (var drive in ready)
        {
            // Each ready drive must match exactly one row by name.
            var row = Assert.Single(rows, r => r.Name == drive.Name);
            Assert.Equal(drive.TotalSize, row.Size);
            Assert.Contains("свободно", row.Detail);
        }
    }

    [Fact]
    public void AppsComeFromUninstallKeysOnceEachSizedFirst()
    {
        string tag = "PurgoTest" + Guid.NewGuid().ToString("N");
        using (var key = Registry.CurrentUser.CreateSubKey(Uninstall))
        {
            // Null arguments leave the value out; an int size becomes a DWord, anything else a
            // string.
            void App(string name, object display, object size, string publisher = null, string version = null)
            {
                using var sub = key.CreateSubKey(tag + name);
                if (display != null) sub.SetValue("DisplayName", display);
                if (size != null) sub.SetValue("EstimatedSize", size, size is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                if (publisher != null) sub.SetValue("Publisher", publisher);
                if (version != null) sub.SetValue("DisplayVersion", version);
            }
            App("1", tag + " Small", 10, "Maker", "1.2");
            App("2", tag + " Big", 3000);
            App("3", tag + " Zero", 0);
            // A non-numeric string size, which the test expects to read back as no size.
            App("4", tag + " Alpha", "many");
            // Has no DisplayName, so the tag filter must find no row for it.
            App("5", null, 50);
        }
        try
        {
            var rows = Inventory.Read(Page.Apps, CancellationToken.None).Where(r => r.Name.StartsWith(tag)).ToList();
            // Entries with a size come first, largest first; the test then expects Alpha before
            // Zero, both without a size, Zero's being 0.
            Assert.Equal(new[] { " Big", " Small", " Alpha", " Zero" }, rows.Select(r => r.Name.Substring(tag.Length)));
            // EstimatedSize is in KiB: 3000 gives 3,072,000 bytes, and 10 gives 10,240.
            Assert.Equal(new long?[] { 3000 * 1024, 10 * 1024, null, null }, rows.Select(r => r.Size));
            // rows[1] is Small, whose publisher and version are joined with " · ".
            Assert.Equal("Maker · 1.2", rows[1].Detail);
        }
        finally
        {
            using var key = Registry.CurrentUser.OpenSubKey(Uninstall, true);
            // Iterating the string yields the chars '1' to '5', one per subkey created above.
            foreach (var name in "12345")
                key.DeleteSubKey(tag + name);
        }
    }

    [Fact]
    public void StartupListsStringRunValuesOnly()
    {
        string tag = "PurgoTest" + Guid.NewGuid().ToString("N");
        using (var key = Registry.CurrentUser.CreateSubKey(Run))
        {
            key.SetValue(tag, "/opt/tool --quiet");
            // A DWord value under Run, which the single-row assert requires to be left out.
            key.SetValue(tag + "Number", 7, RegistryValueKind.DWord);
        }
        try
        {
            var row = Assert.Single(Inventory.Read(Page.Startup, CancellationToken.None), r => r.Name.StartsWith(tag));
            Assert.Equal(tag, row.Name);
            Assert.Equal("/opt/tool --quiet", row.Detail);
            Assert.Null(row.Size);
        }
        finally
        {
            using var key = Registry.CurrentUser.OpenSubKey(Run, true);
            key.DeleteValue(tag);
            key.DeleteValue(tag + "Number");
        }
    }

    [Fact]
    public void ActivityListsThisProcess()
    {
        using var self = Process.GetCurrentProcess();
        var row = Assert.Single(Inventory.Read(Page.Activity, CancellationToken.None), r => r.Detail == "PID " + self.Id);
        Assert.Equal(self.ProcessName, row.Name);
        Assert.True(row.Size > 0);
    }

    [Fact]
    public void LargeFilesStartAtOneHundredMillionBytesAndSkipLinks()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string folder = Path.Combine(home, "purgo-test-" + Guid.NewGuid().ToString("N"));
        // Lives in the temp folder, outside the home folder, so it can be reached only through the
        // link.
        string outside = Path.Combine(Path.GetTempPath(), "purgo-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(outside);
        try
        {
            void Sparse(string path, long length) { using var file = File.Create(path); file.SetLength(length); }
            // Checks the boundary: exactly 100,000,000 bytes is listed, and 99,999,999 is not.
            Sparse(Path.Combine(folder, "exact.bin"), 100000000);
            Sparse(Path.Combine(folder, "under.bin"), 99999999);
            Sparse(Path.Combine(outside, "linked.bin"), 200000000);
            Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(folder, "link") + "\"").WaitForExit();
            // Shows the link resolves, so a missing linked.bin row means links are skipped, not
            // broken.
            Assert.True(Directory.Exists(Path.Combine(folder, "link", ".")));

            // Only exact.bin may show up from this folder, its detail starting with the folder
            // path.
            var row = Assert.Single(Inventory.Read(Page.LargeFiles, CancellationToken.None), r => r.Detail.StartsWith(folder));
            Assert.Equal("exact.bin", row.Name);
            Assert.Equal(100000000, row.Size);
            Assert.Equal(Path.Combine(folder, "exact.bin"), row.Location);

            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // ToList forces the enumeration, which must throw at once on a token already
            // cancelled.
            Assert.Throws<OperationCanceledException>(() => Inventory.Walk(folder, cancelled.Token).ToList());
        }
        finally
        {
            // Removes the link entry itself before the recursive delete of the folder.
            File.Delete(Path.Combine(folder, "link"));
            Directory.Delete(folder, true);
            Directory.Delete(outside, true);
        }
    }

    [Fact]
    public void BytesClampsScalesAndStopsAtTebibytes()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture fixes the decimal point as "."; the finally block restores the
        // previous culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // Negative input is clamped to zero.
            Assert.Equal("0 Б", Inventory.Bytes(-5));
            // 1536 / 1024 = 1.5 KiB.
            Assert.Equal("1.5 КиБ", Inventory.Bytes(1536));
            // 2048 << 40 is 2048 TiB: TiB is the largest unit, so the value is not scaled up any
            // further.
            Assert.Equal("2048 ТиБ", Inventory.Bytes(2048L << 40));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
