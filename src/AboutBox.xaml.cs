/*
 * Shows the About window through a static Show that reuses a single open instance, sends hyperlink
 * clicks to App.OpenExternalResource, and closes on its button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Frontend
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        static AboutBox _instance = null;

        /// <summary>
        /// The new modifier hides the instance Window.Show, so the else branch casts to Window to
        /// call the base method instead of recursing into this one.
        /// </summary>
        public static new void Show()
        {
            if (_instance != null)
            {
                if (!_instance.IsActive)
                {
                    _instance.Activate();
                }
            }
            else
            {
                _instance = new AboutBox();
                // Clearing the field on close lets the next Show build a fresh window, since a
                // closed WPF window cannot be shown again.
                _instance.Closed += (object sender, EventArgs e) => { _instance = null; };
                ((Window)_instance).Show();
            }
        }

        public AboutBox()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.OpenExternalResource(e.Uri);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
