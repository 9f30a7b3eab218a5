/*
 * Entry point that allows one running instance per session, sets DPI awareness and runs the tray
 * context. Tray owns the notification icon, its menu, the dashboard and the popup panel. A left
 * click shows the panel at the cursor, the panel and menu open dashboard pages through Open, and
 * exiting disposes everything in ExitThreadCore.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Purgo
{
    static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

        [STAThread]
        static void Main()
        {
            bool created;
            // The session-local mutex is held for the whole run; a second launch sees created as
            // false and exits at once.
            using (var once = new Mutex(true, @"Local\Purgo.Tray", out created))
            {
                if (!created)
                    return;
                // Windows versions without this export throw EntryPointNotFoundException, which is
                // ignored so startup goes on.
                try { SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch (EntryPointNotFoundException) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var app = new Tray())
                    Application.Run(app);
            }
        }
    }

    sealed class Tray : ApplicationContext
    {
        private readonly NotifyIcon icon;
        private readonly System.Drawing.Icon brand;
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly Dashboard dashboard;
        private readonly PanelMenu panel;

        public Tray()
        {
            brand = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            dashboard = new Dashboard { Icon = brand };
            panel = new PanelMenu(Open, ExitThread);
            // Reopens the dashboard on the page it last showed.
            menu.Items.Add("Открыть Purgo", null, (s, e) => Open(dashboard.CurrentPage));
            menu.Items.Add("Выйти", null, (s, e) => ExitThread());
            icon = new NotifyIcon
            {
                Icon = brand, Text = "Purgo", ContextMenuStrip = menu, Visible = true
            };
            icon.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    panel.ShowAt(Cursor.Position);
            };
        }

        private void Open(Page page)
        {
            // Hides the panel first so it does not stay on top of the dashboard.
            panel.Hide();
            dashboard.OpenPage(page);
        }

        protected override void ExitThreadCore()
        {
            // Hiding the icon before disposing removes it from the notification area right away.
            icon.Visible = false;
            icon.Dispose();
            menu.Dispose();
            panel.Dispose();
            dashboard.Dispose();
            brand.Dispose();
            base.ExitThreadCore();
        }
    }
}
