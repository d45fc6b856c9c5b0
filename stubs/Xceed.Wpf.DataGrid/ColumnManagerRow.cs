// Stand-in for ColumnManagerRow of Xceed DataGrid for WPF: the column header row of a
// DataGridControl (a WPF DataGridColumnHeadersPresenter placed by the grid template).
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.DataGrid
{
    public class ColumnManagerRow : DataGridColumnHeadersPresenter
    {
    }
}
