/*
 * Small always-on-top popup that shows three readings from Metrics, each as a text value with a
 * progress bar. The tray shows it near the cursor. While visible it refreshes once on showing and
 * then every two seconds; hiding stops the timer. Title links and the open button pass a page to
 * the open callback, and the quit button calls quit. Losing focus or pressing Escape hides the
 * popup.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Purgo
{
    sealed class PanelMenu : Form
    {
        private readonly Label[] values = new Label[3];
        private readonly ProgressBar[] bars = new ProgressBar[3];
        private readonly Metrics metrics = new Metrics();
        private readonly Timer timer = new Timer { Interval = 2000 };

        public PanelMenu(Action<Page> open, Action quit)
        {
            Text = "Purgo";
            ShowInTaskbar = false;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 174));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            Controls.Add(layout);
            layout.Controls.Add(new Label
            {
                Text = "Purgo", Font = new Font(Font, FontStyle.Bold),
                AutoSize = true, Margin = new Padding(3, 2, 0, 9)
            }, 0, 0);
            string[] titles = { "Свободно на диске", "Память занята", "Процессор" };
            for (int i = 0; i < titles.Length; ++i)
            {
                // Each reading takes two rows: i = 0, 1, 2 puts title and value in rows 1, 3, 5
                // and the bar in rows 2, 4, 6, leaving row 7 for the buttons.
                int row = i * 2 + 1;
                // The disk reading links to the Disk page; memory and processor both link to
                // Activity.
                Page destination = i == 0 ? Page.Disk : Page.Activity;
                var title = new LinkLabel
                {
                    Text = titles[i], AutoSize = true,
                    LinkBehavior = LinkBehavior.HoverUnderline
                };
                // destination is declared inside the loop, so each link keeps its own page.
                title.LinkClicked += (s, e) => open(destination);
                values[i] = new Label { AutoSize = true, Anchor = AnchorStyles.Right };
                bars[i] = new ProgressBar
                {
                    Dock = DockStyle.Fill, Height = 6, Margin = new Padding(3, 3, 3, 10)
                };
                layout.Controls.Add(title, 0, row);
                layout.Controls.Add(values[i], 1, row);
                layout.Controls.Add(bars[i], 0, row + 1);
                layout.SetColumnSpan(bars[i], 2);
            }
            var openButton = new Button { Text = "Открыть Purgo", AutoSize = true, Anchor = AnchorStyles.Left };
            openButton.Click += (s, e) => open(Page.Disk);
            var quitButton = new Button { Text = "Выйти", AutoSize = true, Anchor = AnchorStyles.Right };
            quitButton.Click += (s, e) => quit();
            layout.Controls.Add(openButton, 0, 7);
            layout.Controls.Add(quitButton, 1, 7);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Clicking anywhere else dismisses the popup.
            Deactivate += (s, e) => Hide();
            VisibleChanged += (s, e) =>
            {
                if (Visible)
                {
                    // The readings refresh at once instead of waiting two seconds for the first
                    // tick; hiding stops the timer, so no sampling runs while the popup is closed.
                    metrics.ResetCPU();
                    UpdateMetrics();
                    timer.Start();
                }
                else
                {
                    timer.Stop();
                }
            };
            timer.Tick += (s, e) => UpdateMetrics();
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Hide(); };
        }

        private void UpdateMetrics()
        {
            metrics.Update();
            // Expects Metrics to supply at least three values and percents; each percent must fall
            // in the progress bar's default 0–100 range.
            for (int i = 0; i < 3; ++i)
            {
                values[i].Text = metrics.Values[i];
                bars[i].Value = metrics.Percent[i];
            }
        }

        public void ShowAt(Point point)
        {
            var area = Screen.FromPoint(point).WorkingArea;
            // Show comes before positioning so Width and Height reflect the auto-sized layout.
            Location = point;
            Show();
            // Puts the popup's bottom-right corner at the point, clamped to the working area.
            // Example: area 1920×1040, popup 300×280, click at (1850, 1060) gives Left = min(1550,
            // 1620) = 1550 and Top = min(780, 760) = 760.
            Left = Math.Max(area.Left, Math.Min(point.X - Width, area.Right - Width));
            Top = Math.Max(area.Top, Math.Min(point.Y - Height, area.Bottom - Height));
            Activate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
