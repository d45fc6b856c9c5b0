// Stand-in for DataRow of Xceed DataGrid for WPF: the row container of a DataGridControl, a WPF
// DataGridRow whose cells are DataCells, reached by field name through Cells.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.DataGrid
{
    public class DataRow : DataGridRow
    {
        public DataRow()
        {
            Template = (ControlTemplate)DataGridControl.Templates["DataRowTemplate"];
            Cells = new CellCollection(this);
        }

        public CellCollection Cells { get; private set; }
    }

    public class CellCollection
    {
        readonly DataRow row;

        internal CellCollection(DataRow row)
        {
            this.row = row;
        }

        /// <summary>The realized cell of the column with this field name, or null.</summary>
        public DataCell this[string fieldName]
        {
            get { return Find(row, fieldName); }
        }

        static DataCell Find(DependencyObject parent, string fieldName)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                DataCell cell = child as DataCell;
                if (cell != null)
                {
                    if (cell.Column != null && ColumnBase.FieldNameOf(cell.Column) == fieldName)
                        return cell;
                    continue;
                }
                cell = Find(child, fieldName);
                if (cell != null)
                    return cell;
            }
            return null;
        }
    }
}
