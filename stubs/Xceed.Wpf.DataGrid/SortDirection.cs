// Stand-in for SortDirection of Xceed DataGrid for WPF: the sort order of a column.
namespace Xceed.Wpf.DataGrid
{
    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }
}
