using System.Windows;

namespace Cyviria.MostraLog.View
{
    /// <summary>
    /// Holds the print page template in its resources under the key "PrintFlowDocument".
    /// </summary>
    public partial class PrintLayoutContainer : FrameworkElement
    {
        public PrintLayoutContainer()
        {
            InitializeComponent();
        }
    }
}
