/*
 * Builds and controls the Windows Forms notification-area icon and its User Manual, About and Exit
 * context menu. Prepare must run once before Show: it attaches the click handlers, fills the
 * captions from localized resources, builds the menu and loads the icon image. Calling Prepare
 * twice would attach each handler twice. Show and Hide only toggle visibility, and RefreshMenuText
 * can run again later to re-read the captions.
 */
using Frontend.Properties;
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using winForms = System.Windows.Forms;

namespace Frontend
{
    public static class TaskbarIcon
    {
        private static readonly winForms.NotifyIcon _notifyIcon = new();
        private static readonly winForms.ToolStripMenuItem _menuItemUserManual = new();
        private static readonly winForms.ToolStripMenuItem _menuItemAbout = new();
        private static readonly winForms.ToolStripMenuItem _menuItemExit = new();

        public static void RefreshMenuText()
        {
            // Each resource getter looks the string up at call time, so calling this again picks
            // up the current resource culture.
            _menuItemUserManual.Text = Resources.AppTaskbarUserManual;
            _menuItemAbout.Text = Resources.AppTaskbarAbout;
            _menuItemExit.Text = Resources.AppTaskbarExit;
        }

        public static void Prepare()
        {
            _menuItemUserManual.Click += MenuItemUserManual_Click;
            _menuItemAbout.Click += MenuItemAbout_Click;
            _menuItemExit.Click += MenuItemExit_Click;
            RefreshMenuText();

            var contextMenu = new winForms.ContextMenuStrip();
            contextMenu.Items.Add(_menuItemUserManual);
            contextMenu.Items.Add(_menuItemAbout);
            contextMenu.Items.Add("-");   // separator
            contextMenu.Items.Add(_menuItemExit);

            _notifyIcon.ContextMenuStrip = contextMenu;
            {
                // Icon.ico is read from the application's embedded WPF resources through a pack
                // URI, not from a file on disk.
                var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icon.ico"))!;
                _notifyIcon.Icon = new Icon(resource.Stream);
            }
            _notifyIcon.Text = App.Product;
        }

        /// <summary>
        /// The 3000 is the balloon timeout in milliseconds.
        /// </summary>
        public static void AnnounceAppReady() => _notifyIcon.ShowBalloonTip(3000, App.Product, Resources.AppNotificationReady, winForms.ToolTipIcon.Info);

        public static void Show() => _notifyIcon.Visible = true;
        public static void Hide() => _notifyIcon.Visible = false;

        private static void MenuItemUserManual_Click(object? sender, EventArgs e) => App.OpenExternalResource(new(Resources.HyperlinkUserManual));
        private static void MenuItemAbout_Click(object? sender, EventArgs e) => AboutBox.Show();
        private static void MenuItemExit_Click(object? sender, EventArgs e) => App.Shutdown(App.Result.Success);
    }
}
