// Stand-in for DataGridControl of Xceed DataGrid for WPF, built on WPF's DataGrid: items, selection,
// sorting and the column events come from WPF; rows are DataRow, cells DataCell and the header row is
// a ColumnManagerRow (see Templates.xaml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.DataGrid
{
    public class DataGridControl : System.Windows.Controls.DataGrid
    {
        static ResourceDictionary templates;

        internal static ResourceDictionary Templates
        {
            get
            {
                if (templates == null)
                    templates = (ResourceDictionary)Application.LoadComponent(new Uri("/Xceed.Wpf.DataGrid;component/Templates.xaml", UriKind.Relative));
                return templates;
            }
        }

        public DataGridControl()
        {
            Template = (ControlTemplate)Templates["DataGridControlTemplate"];
        }

        /// <summary>The columns in collection order, each seen through a ColumnBase.</summary>
        public new IEnumerable<ColumnBase> Columns
        {
            get { return base.Columns.Select(c => new ColumnBase(c)).ToList(); }
        }

        /// <summary>Single stays single; Multiple and Extended both select several rows.</summary>
        public new SelectionMode SelectionMode
        {
            get { return base.SelectionMode == DataGridSelectionMode.Single ? SelectionMode.Single : SelectionMode.Extended; }
            set { base.SelectionMode = value == SelectionMode.Single ? DataGridSelectionMode.Single : DataGridSelectionMode.Extended; }
        }

        /// <summary>Kept for the program, which starts its own drags.</summary>
        public bool AllowDrag { get; set; }

        public DependencyObject GetContainerFromItem(object item)
        {
            return ItemContainerGenerator.ContainerFromItem(item);
        }

        public DependencyObject GetContainerFromIndex(int index)
        {
            return ItemContainerGenerator.ContainerFromIndex(index);
        }

        public void BringItemIntoView(object item)
        {
            ScrollIntoView(item);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataRow();
        }
    }
}
