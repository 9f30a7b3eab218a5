/*
 * Window that shows one scan page at a time. Choosing a page or calling OpenPage runs
 * Inventory.Read on a worker task and stores the rows in all. Filter narrows those rows by the
 * search text into visible, and the virtual ListView reads visible row by row. The token source in
 * pending ties each scan to the latest request, so a newer load, a user close or disposal cancels
 * the old scan and its result is dropped. The buttons open a matching Windows page or send
 * selected entries to the Recycle Bin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace Purgo
{
    sealed class Dashboard : Form
    {
        private readonly ComboBox pages = new ComboBox
        { DropDownStyle = ComboBoxStyle.DropDownList, Width = 165 };
        private readonly TextBox search = new TextBox { Width = 145 };
        private readonly ListView list = new ListView
        {
            View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true, HideSelection = false,
            MultiSelect = true, VirtualMode = true
        };
        private readonly Button system = new Button { Text = "Открыть в Windows", AutoSize = true };
        private readonly Button recycle = new Button { Text = "В Корзину…", AutoSize = true };
        private readonly Label status = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        /// <summary>
        /// Page names for the combo box; CurrentPage casts the selected index to Page, so this
        /// order decides which page each name opens.
        /// </summary>
        private readonly string[] titles = { "Диски", "Программы", "Следы программ", "Большие файлы", "Автозапуск", "Активность" };
        /// <summary>
        /// Token source of the scan in flight, or null; each LoadPage replaces it and CancelLoad
        /// clears it.
        /// </summary>
        private CancellationTokenSource pending;
        /// <summary>
        /// all holds the latest scan result, and visible holds its filtered subset; every ListView
        /// index refers into visible.
        /// </summary>
        private List<Entry> all = new List<Entry>();
        private List<Entry> visible = new List<Entry>();

        public Dashboard()
        {
            Text = "Purgo";
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            StartPosition = FormStartPosition.CenterScreen;
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Size = new Size(Math.Min(980, area.Width * 9 / 10), Math.Min(650, area.Height * 8 / 10));
            MinimumSize = new Size(Math.Min(500, area.Width), Math.Min(330, area.Height));
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            var header = new FlowLayoutPanel
            { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            var refresh = new Button { Text = "Обновить", AutoSize = true };
            header.Controls.Add(pages);
            header.Controls.Add(new Label { Text = "Поиск", AutoSize = true, Anchor = AnchorStyles.Left });
            header.Controls.Add(search);
            header.Controls.Add(refresh);
            layout.Controls.Add(header, 0, 0);
            list.Columns.Add("Название");
            list.Columns.Add("Подробности");
            list.Columns.Add("Размер");
            list.RetrieveVirtualItem += (s, e) =>
            {
                // Returns a blank row instead of throwing when the list asks for an index past the
                // current visible list.
                if (e.ItemIndex >= visible.Count)
                {
                    e.Item = new ListViewItem(string.Empty);
                    return;
                }
                var value = visible[e.ItemIndex];
                // Entries without a size show a dash in the third column.
                e.Item = new ListViewItem(new[]
                { value.Name, value.Detail, value.Size is long bytes ? Inventory.Bytes(bytes) : "—" });
            };
            var bottom = new FlowLayoutPanel
            { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            bottom.Controls.Add(system);
            bottom.Controls.Add(recycle);
            bottom.Controls.Add(status);
            layout.Controls.Add(bottom, 0, 2);
            pages.Items.AddRange(titles);
            pages.SelectedIndex = 0;
            // A page change while the window is hidden starts no scan here; OpenPage starts the
            // load itself after showing the window.
            pages.SelectedIndexChanged += (s, e) => { if (Visible) LoadPage(); };
            refresh.Click += (s, e) => LoadPage();
            search.TextChanged += (s, e) => Filter();
            list.SizeChanged += (s, e) =>
            {
                // Size column stays at 100 and the rest splits 2:3. Example: client width 800 with
                // a 17-pixel scrollbar gives 779, so the name column gets (679 × 2) / 5 = 271 and
                // details get 408; the 290 floor keeps widths positive on tiny windows.
                int width = Math.Max(290, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
                list.Columns[0].Width = (width - 100) * 2 / 5;
                list.Columns[1].Width = width - list.Columns[0].Width - 100;
                list.Columns[2].Width = 100;
            };
            layout.Controls.Add(list, 0, 1);
            system.Click += (s, e) => OpenSystem();
            recycle.Click += (s, e) => RecycleSelected();
            list.SelectedIndexChanged += (s, e) => recycle.Enabled = list.SelectedIndices.Count > 0;
            list.DoubleClick += (s, e) =>
            {
                if (list.SelectedIndices.Count != 1) return;
                string path = visible[list.SelectedIndices[0]].Location;
                if (path == null) return;
                // Folders open in the shell, files open an Explorer window with the file selected,
                // and entries without a Location do nothing.
                if (Directory.Exists(path)) Launch(path);
                else if (File.Exists(path))
                {
                    try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
                    catch (System.ComponentModel.Win32Exception error) { status.Text = error.Message; }
                }
            };
            // A user close hides the window and cancels any scan, so the form stays alive for the
            // tray; other close reasons, such as application exit, go ahead normally.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); CancelLoad(); } };
        }

        public Page CurrentPage
        {
            // No selection (-1) counts as index 0.
            get { return (Page)Math.Max(0, pages.SelectedIndex); }
        }

        public void OpenPage(Page page)
        {
            // If the page changes while visible, setting SelectedIndex fires SelectedIndexChanged,
            // which loads; otherwise the load below runs, so each call starts exactly one scan.
            bool changed = CurrentPage != page && Visible;
            pages.SelectedIndex = (int)page;
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Show();
            Activate();
            if (!changed)
                LoadPage();
        }

        private void CancelLoad()
        {
            // Only signals cancellation; the LoadPage that created the source disposes it.
            if (pending != null)
            {
                pending.Cancel();
                pending = null;
            }
        }

        private async void LoadPage()
        {
            var page = CurrentPage;
            CancelLoad();
            var job = new CancellationTokenSource();
            pending = job;
            // Emptying all and filtering first clears the old page's rows at once; the scanning
            // text comes after Filter because Filter overwrites the status.
            all = new List<Entry>();
            Filter();
            status.Text = "Сканирую…";
            try
            {
                var result = await Task.Run(() => Inventory.Read(page, job.Token), job.Token);
                // A later LoadPage, a user close or disposal may have cancelled this job while it
                // ran; its result is then discarded so it cannot replace a newer page.
                if (job.IsCancellationRequested)
                    return;
                all = result;
                Filter();
            }
            catch (OperationCanceledException) { }
            finally
            {
                if (job.IsCancellationRequested)
                    job.Dispose();
            }
        }

        private void Filter()
        {
            // Selection is cleared before the list size changes, since selected indices refer into
            // the old visible list.
            list.SelectedIndices.Clear();
            string query = search.Text.Trim();
            // Case-insensitive match on name or detail; an empty query matches every entry because
            // IndexOf with an empty string returns 0.
            visible = all
                .Where(item => item.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                               item.Detail.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .ToList();
            list.VirtualListSize = visible.Count;
            list.Invalidate();
            recycle.Enabled = false;
            string listed = CurrentPage == Page.Leftovers ? "Ярлыки без цели" :
                            CurrentPage == Page.LargeFiles ? "Файлы от 100 МБ" : "Найдено";
            status.Text = listed + ": " + visible.Count;
        }

        private void OpenSystem()
        {
            // Pages without a case here leave the button with no effect.
            switch (CurrentPage)
            {
                case Page.Disk:
                    Launch("ms-settings:storagesense");
                    break;
                case Page.Apps:
                    Launch("ms-settings:appsfeatures");
                    break;
                case Page.Startup:
                    Launch("ms-settings:startupapps");
                    break;
                case Page.Activity:
                    Launch(Path.Combine(Environment.SystemDirectory, "Taskmgr.exe"));
                    break;
            }
        }

        private void Launch(string target)
        {
            // UseShellExecute lets ms-settings: URIs and folders open through their registered
            // handlers; any failure is shown in the status label.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception error) { status.Text = error.Message; }
        }

        private void RecycleSelected()
        {
            // Recycling applies only to the large-files and leftovers pages.
            if (CurrentPage != Page.LargeFiles && CurrentPage != Page.Leftovers) return;
            // Entries are copied out before deleting because Filter later rebuilds visible and
            // these indices would no longer match.
            var selected = list.SelectedIndices.Cast<int>().Select(i => visible[i]).ToList();
            if (selected.Count == 0) return;
            // The confirmation lists at most four locations, adds an ellipsis when more are
            // selected, and has No as the default button.
            string sample = string.Join("\n", selected.Take(4).Select(row => row.Location));
            if (selected.Count > 4) sample += "\n…";
            if (MessageBox.Show(this, "Переместить в Корзину (" + selected.Count + ")?\n\n" + sample,
                    "Purgo", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            int failed = 0;
            foreach (var row in selected)
            {
                try
                {
                    // With ThrowException, cancelling the shell dialog throws
                    // OperationCanceledException and stops the remaining deletions; IO and access
                    // errors are counted and the loop goes on. Only moved entries leave all.
                    FileSystem.DeleteFile(row.Location, UIOption.OnlyErrorDialogs,
                        RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                    all.Remove(row);
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { ++failed; }
                catch (UnauthorizedAccessException) { ++failed; }
            }
            // Filter rewrites the status, so the failure count is appended afterwards.
            Filter();
            if (failed > 0)
                status.Text += " · Не удалось переместить: " + failed;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                CancelLoad();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// One row of a page: Filter searches Name and Detail, a null Size shows as a dash, and
    /// Location, when set, is the path used for opening and recycling.
    /// </summary>
    sealed class Entry
    {
        public readonly string Name;
        public readonly string Detail;
        public readonly string Location;
        public readonly long? Size;

        public Entry(string name, string detail, long? size = null, string location = null)
        {
            Name = name;
            Detail = detail;
            Size = size;
            Location = location;
        }
    }
}
