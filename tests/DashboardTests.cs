/*
 * Drives the Dashboard form without a user: the tests walk its control tree to find the list,
 * status label, search box and buttons, open a page, then pump messages until the scan's status
 * changes. Rows are read back from the list in virtual mode. One test checks the activity count
 * and case-insensitive search for this process's PID. The other answers the recycle confirmation
 * through a timer, because that dialog blocks the button click until it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Purgo;
using Xunit;

// Needs an X display: the README runs the tests under xvfb-run.
public class DashboardTests
{
    /// <summary>
    /// Yields every descendant depth-first, each control before its own children, so the order
    /// matches the nesting of the Controls collections.
    /// </summary>
    static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    static Dashboard Open(Page page, out ListView list, out Label status)
    {
        // Application.Run installs this context in the program; the scan's await resumes on it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var dashboard = new Dashboard();
        list = All(dashboard).OfType<ListView>().Single();
        // The status label is taken as the last Label in that traversal order.
        status = All(dashboard).OfType<Label>().Last();
        dashboard.OpenPage(page);
        // Waits for the scan started by OpenPage so the list is filled before the test reads it.
        Pump(status);
        return dashboard;
    }

    static void Search(Dashboard dashboard, string text, Label status)
    {
        All(dashboard).OfType<TextBox>().Single().Text = text;
        Pump(status);
    }

    static void Pump(Label status)
    {
        var clock = Stopwatch.StartNew();
        // DoEvents runs the posted continuation of the scan; the loop ends once the label leaves
        // the scanning text, or after three minutes.
        do Application.DoEvents();
        while (status.Text == "Сканирую…" && clock.Elapsed < TimeSpan.FromMinutes(3));
        // One more pass handles messages posted after the status changed.
        Application.DoEvents();
    }

    /// <summary>
    /// Reads each row by index up to VirtualListSize, since a virtual list builds its items on
    /// request.
    /// </summary>
    static List<string[]> Rows(ListView list) => Enumerable.Range(0, list.VirtualListSize)
        .Select(i => list.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToList();

    [Fact]
    public void ActivityPageLoadsAndSearchFiltersAnyCase()
    {
        using var dashboard = Open(Page.Activity, out var list, out var status);
        int total = list.VirtualListSize;
        Assert.True(total > 0);
        Assert.Equal("Найдено: " + total, status.Text);

        using var self = Process.GetCurrentProcess();
        // The query is lower-case while rows hold "PID ", so a match shows the search ignores
        // case.
        Search(dashboard, "pid " + self.Id, status);
        Assert.Contains(Rows(list), row => row[0] == self.ProcessName && row[1] == "PID " + self.Id);
        // Name and detail are joined, so every remaining row must hold the text in one of them.
        Assert.All(Rows(list), row => Assert.Contains("PID " + self.Id, row[0] + row[1]));
        Assert.Equal("Найдено: " + list.VirtualListSize, status.Text);
    }

    [Theory]
    [InlineData("Yes", false)]
    [InlineData("No", true)]
    public void RecycleAsksThenRemovesOnYesOnly(string answer, bool kept)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string folder = Path.Combine(home, "purgo-test-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "big.bin");
        Directory.CreateDirectory(folder);
        try
        {
            using (var file = File.Create(path)) file.SetLength(100000000);
            using var dashboard = Open(Page.LargeFiles, out var list, out var status);
            Search(dashboard, folder, status);
            Assert.Equal(1, list.VirtualListSize);
            list.SelectedIndices.Add(0);
            Application.DoEvents();

            using var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // Runs while the modal dialog pumps messages; until another form shows a button whose
            // text, with its mnemonic ampersand removed, equals the answer, each tick returns and
            // the timer keeps going.
            timer.Tick += (s, e) =>
            {
                var button = Application.OpenForms.Cast<Form>().Where(form => form != dashboard)
                    .SelectMany(All).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer);
                if (button == null) return;
                timer.Stop();
                button.PerformClick();
            };
            timer.Start();
            // PerformClick returns only after the dialog closes, so the asserts see the outcome.
            All(dashboard).OfType<Button>().Single(b => b.Text == "В Корзину…").PerformClick();

            Assert.Equal(kept, File.Exists(path));
            Assert.Equal(kept ? 1 : 0, list.VirtualListSize);
        }
        finally { Directory.Delete(folder, true); }
    }
}
