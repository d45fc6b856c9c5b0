/*
 * Shows a checkbox list of the detail fields and keeps the main window's comma-separated
 * user-defined field setting in step with it. The constructor builds the list from the saved
 * setting, or from the defaults when the setting is blank, and binds the window to itself. Each
 * change to an item's properties goes through TheList_Item_PropertyChanged, which rewrites the
 * setting, reloads the main details grid and saves. The menu actions tick or untick many items at
 * once. Loading and closing the window turn the main window's blackout on and off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowColumnSelection.xaml
    /// </summary>
    public partial class WindowColumnSelection : Window
    {

        public WindowColumnSelection()
        {
            InitializeComponent();

            TheList = new ObservableCollection<BoolStringClass>();

            // A blank user setting falls back to the default field list. The value is split on
            // commas without trimming, so names must match exactly.
            string String = WindowMain.settings.detailsUserDefinedFields.Trim() == "" ? WindowMain.settings.defaultDetailsFieldsForUserDefined : WindowMain.settings.detailsUserDefinedFields;
            List<string> DefaultSelectedValues = new List<string>();
            if (String.Trim().Length > 0) DefaultSelectedValues = String.Split(',').ToList();

            foreach (string s in WindowMain.settings.detailsFieldsString)
            {
                bool bSelected = false;
                if (DefaultSelectedValues.Contains(s)) bSelected = true;
                TheList.Add(new BoolStringClass() { IsSelected = bSelected , TheText = s  });
            }
            // Handlers are attached only after the initial IsSelected values are set, so building
            // the list does not rewrite or save the setting.
            foreach(BoolStringClass b in TheList)
            {
                b.PropertyChanged += TheList_Item_PropertyChanged;
            }
            
            TheList = new ObservableCollection<BoolStringClass>(TheList.OrderBy(x => x.TheText));

            // reorder inorder to have sub category displayed after category
            BoolStringClass itemSubCategory = TheList.Where(x => x.TheText.ToLower() == "subcategory").FirstOrDefault();
            // The name comparisons ignore case. If there is no "category" item, the loop ends at
            // Count and nothing moves. Example: sorted [Category, Date, Subcategory] gives
            // category index 0. Removing Subcategory leaves Category at 0, so inserting at 1 gives
            // [Category, Subcategory, Date].
            if (itemSubCategory != null) 
            {
                int iCategoryIndex;
                for (iCategoryIndex = 0; iCategoryIndex < TheList.Count(); iCategoryIndex++)
                {
                    if (TheList[iCategoryIndex].TheText.ToLower() == "category") break;
                }
                if (iCategoryIndex < TheList.Count())
                {
                    TheList.Remove(itemSubCategory);
                    TheList.Insert(iCategoryIndex + 1, itemSubCategory);
                }
            }

            // Binding the window to itself lets the XAML reach TheList.
            this.DataContext = this;
        }
        public ObservableCollection<BoolStringClass> TheList { get; set; }

        private void TheList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs for any property change on an item, not only IsSelected, and uses the sender's
        /// current IsSelected value.
        /// </summary>
        void TheList_Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string String = WindowMain.settings.detailsUserDefinedFields;
            List<string> SelectedValues = null;
            // An empty setting shows the defaults ticked, so the list then starts from the ticked
            // fields.
            if (String.Trim().Length > 0)
            {
                // Any saved order is kept, except for the field being changed.
                SelectedValues = String.Split(',').ToList();
            }
            else
            {
                SelectedValues = TheList.Where(x => x.IsSelected).Select(x => x.TheText).ToList();
            }
 
            string sFieldName = ((BoolStringClass)sender).TheText;

            bool ItemIsSelected = ((BoolStringClass)sender).IsSelected; 
            // Removing and then re-adding moves a ticked field to the end. Example: with "A,B",
            // unticking and re-ticking A gives "B,A". Remove drops only the first copy of a
            // duplicate.
            if (SelectedValues.Contains(sFieldName)) SelectedValues.Remove(sFieldName);
            if (ItemIsSelected) SelectedValues.Add(sFieldName);

            WindowMain.settings.detailsUserDefinedFields = string.Join(",", SelectedValues.ToArray());
 
            // The grid is reloaded and the setting saved on every single change. A bulk menu
            // action therefore repeats this once for each item it changes.
            WindowMain.self.loadDetailsGrid(WindowMain.self.GetFileInfo());
            WindowMain.self.setGroupColor();
            WindowMain.settings.SaveDetailsPanelCheckedList();
        }

        /// <summary>
        /// Lifts the blackout, then refreshes the grid and saves once more, so the main window
        /// matches the final selection.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);

            WindowMain.self.loadDetailsGrid(WindowMain.self.GetFileInfo());
            WindowMain.self.setGroupColor();
            WindowMain.settings.SaveDetailsPanelCheckedList();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.self.BlackOut(true);

            // Moves the window up by 100 when its top is more than 100 below the main window's
            // top. Example: d=300 and t=150 gives 300 > 250, so d becomes 200. A negative value
            // for either top pins it to 0.
            double d = Window.Top;
            double t = 0;

            t = WindowMain.self.ElveZo.Top;

            if ( d < 0 || t < 0)
            {
                d = 0;
            }
            if (d > t + 100)
            {
                d -= 100;
            }
            Window.Top = d;

            // The menu starts hidden and is shown only by btnOpenMenu_Click.
            grdMenu.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sets the owner before showing the window modally, so the call blocks until the window
        /// closes.
        /// </summary>
        public void ShowDialog(Window owner)
        {
            this.Owner = owner;
            this.ShowDialog();
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnOpenMenu_Click(object sender, RoutedEventArgs e)
        {
            grdMenu.Visibility = Visibility.Visible;
        }

        private void mnuCheckDefaultsOnly_Click(object sender, RoutedEventArgs e)
        {
            // Uses only the default list and ignores the user's saved setting. An empty default
            // unticks everything.
            string String = WindowMain.settings.defaultDetailsFieldsForUserDefined;

            List<string> DefaultSelectedValues = new List<string>();

            if (String.Trim().Length > 0) DefaultSelectedValues = String.Split(',').ToList();

            foreach (BoolStringClass s in TheList)
            {
                s.IsSelected = false;
                if (DefaultSelectedValues.Contains( s.TheText)) s.IsSelected = true;
            }

            grdMenu.Visibility = Visibility.Hidden;
        }


        private void mnuCheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (BoolStringClass b in TheList)
            {
                b.IsSelected = true;
            }
            grdMenu.Visibility = Visibility.Hidden;
        }

        private void mnuUncheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (BoolStringClass b in TheList)
            {
                b.IsSelected = false;
            }
            grdMenu.Visibility = Visibility.Hidden;
        }

        private void mnuCheckEditable_Click(object sender, RoutedEventArgs e)
        {
            List<string> Editables = WindowMain.settings.editableFields;
            foreach (BoolStringClass b in TheList)
            {
                b.IsSelected = false;
                if (Editables.Contains(b.TheText)) b.IsSelected = true;

            }
            grdMenu.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Unlike mnuCheckEditable_Click, this leaves editable fields as they are and only unticks
        /// the rest.
        /// </summary>
        private void mnuUncheckUnEditable_Click(object sender, RoutedEventArgs e)
        {
            List<string> Editables = WindowMain.settings.editableFields;
            foreach (BoolStringClass b in TheList)
            {
                if (!Editables.Contains(b.TheText)) b.IsSelected = false;

            }
            grdMenu.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clicking outside the menu hides it.
        /// </summary>
        private void rtnTop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            grdMenu.Visibility = Visibility.Hidden;
        }

        private void Backround_Grad_MouseDown(object sender, MouseButtonEventArgs e)
        {
            grdMenu.Visibility = Visibility.Hidden;
        }
    }
}
