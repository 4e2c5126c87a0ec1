/*
 * WPF user control whose constructor only loads its compiled markup content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Frontend
{
    public partial class BusyOverlay : UserControl
    {
        public BusyOverlay()
        {
            InitializeComponent();
        }
    }
}
