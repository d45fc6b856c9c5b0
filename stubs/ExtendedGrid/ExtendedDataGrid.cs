// Stand-in for ExtendedDataGrid of the ExtendedGrid library (ExtendedGrid.ExtendedGridControl): the
// program uses only what WPF's DataGrid offers, so it is that DataGrid.
using System.Windows.Controls;

namespace ExtendedGrid.ExtendedGridControl
{
    public class ExtendedDataGrid : DataGrid
    {
    }
}
