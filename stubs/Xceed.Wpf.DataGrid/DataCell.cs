// Stand-in for DataCell of Xceed DataGrid for WPF: a cell of a DataRow (a WPF DataGridCell); its
// text is the text it shows.
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.DataGrid
{
    public class DataCell : DataGridCell
    {
        public override string ToString()
        {
            TextBlock textBlock = Content as TextBlock;
            return textBlock != null ? textBlock.Text : Convert.ToString(Content);
        }
    }

    /// <summary>Makes the cells of a DataRow DataCells (used by the row template).</summary>
    internal class DataCellsPresenter : DataGridCellsPresenter
    {
        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new DataCell();
        }
    }
}
