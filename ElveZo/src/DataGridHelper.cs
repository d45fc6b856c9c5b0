using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ElveZo
{
    /// <summary>
    /// Finds the row and cell containers of a WPF DataGrid (details and marker grids), scrolling
    /// a virtualised row or column into view when its container does not exist yet.
    /// </summary>
    public static class DataGridHelper
    {
        public static DataGridRow GetSelectedRow(DataGrid grid)
        {
            if (grid == null || grid.SelectedItem == null)
                return null;
            return (DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(grid.SelectedItem);
        }

        public static DataGridRow GetRow(DataGrid grid, int index)
        {
            if (grid == null || index < 0 || index >= grid.Items.Count)
                return null;
            DataGridRow row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                grid.UpdateLayout();
                grid.ScrollIntoView(grid.Items[index]);
                row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return row;
        }

        public static DataGridCell GetCell(DataGrid grid, int row, int column)
        {
            return GetCell(grid, GetRow(grid, row), column);
        }

        public static DataGridCell GetCell(DataGrid grid, DataGridRow row, int column)
        {
            if (grid == null || row == null || column < 0 || column >= grid.Columns.Count)
                return null;
            DataGridCellsPresenter presenter = FindVisualChild<DataGridCellsPresenter>(row);
            if (presenter == null)
            {
                row.ApplyTemplate();
                presenter = FindVisualChild<DataGridCellsPresenter>(row);
                if (presenter == null)
                    return null;
            }
            DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
            if (cell == null)
            {
                grid.ScrollIntoView(row.Item, grid.Columns[column]);
                cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
            }
            return cell;
        }

        private static T FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                System.Windows.DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
