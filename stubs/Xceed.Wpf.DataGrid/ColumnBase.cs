// Stand-in for ColumnBase of Xceed DataGrid for WPF: one column of a DataGridControl, read and set
// through the WPF DataGridColumn it stands for.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.DataGrid
{
    public class ColumnBase
    {
        readonly DataGridColumn column;

        internal ColumnBase(DataGridColumn column)
        {
            this.column = column;
        }

        /// <summary>The data field shown, which is also the column's sort field.</summary>
        public string FieldName
        {
            get { return FieldNameOf(column); }
        }

        public object Title
        {
            get { return column.Header; }
            set { column.Header = value; }
        }

        public bool Visible
        {
            get { return column.Visibility == Visibility.Visible; }
            set { column.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public int VisiblePosition
        {
            get { return column.DisplayIndex; }
            set { column.DisplayIndex = value; }
        }

        public double Width
        {
            get { return column.Width.DisplayValue; }
            set { column.Width = new DataGridLength(value); }
        }

        public double ActualWidth
        {
            get { return column.ActualWidth; }
        }

        public SortDirection SortDirection
        {
            get
            {
                if (column.SortDirection == ListSortDirection.Ascending) return SortDirection.Ascending;
                if (column.SortDirection == ListSortDirection.Descending) return SortDirection.Descending;
                return SortDirection.None;
            }
        }

        internal static string FieldNameOf(DataGridColumn column)
        {
            return column.SortMemberPath;
        }
    }
}
