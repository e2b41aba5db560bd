/*
 * Loads its XAML layout; the window adds no code of its own.
 */
using System.Windows;

namespace Cyviria.MostraLog.View
{
    public partial class WindowDeviceArchive : Window
    {
        public WindowDeviceArchive()
        {
            InitializeComponent();
        }
    }
}
