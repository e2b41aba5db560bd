// Stands in for Xceed's Xceed.Wpf.DataGrid (DataGridCollectionView, DataGridControl): a small replacement
// written from the program's callers, built on WPF's ListCollectionView and DataGrid.
using System.Collections;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]

namespace Xceed.Wpf.DataGrid
{
    public class DataGridCollectionView : ListCollectionView
    {
        public DataGridCollectionView(IEnumerable collection)
            : base(collection as IList ?? collection.Cast<object>().ToList())
        {
        }
    }

    public class DataGridControl : System.Windows.Controls.DataGrid
    {
    }
}
