using System.Windows;

namespace Cyviria.MostraLog
{
    /// <summary>
    /// Holds the resources the views share; started by <see cref="EntryPoint"/>.
    /// </summary>
    public partial class App : Application
    {
    }
}
