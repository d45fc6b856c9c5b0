/*
 * Builds a tree item for one category in the category tree and turns mouse and drag input on it
 * into calls on the main window. On load, the expander toggle is hidden for items without
 * children; for other items, its checked state drives IsExpanded. Hover and drag-over feedback
 * come from brushes and the ShowDropFocus/HideDropFocus storyboards. Dropped files, and plain or
 * Ctrl clicks, are mapped to a category through Tag and the label. A childless item with a Tag
 * reads a CategoryModel; any other item uses its label text, with Tag as the ID.
 */
using System;
using System.Management.Instrumentation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for TreeItemCategory.xaml
    /// </summary>
    public partial class TreeItemCategory : System.Windows.Controls.TreeViewItem
    {
        public TreeItemCategory()
        {
            InitializeComponent();

            // Both row buttons start hidden when the item is created.
            btnTreeDelete.Visibility = Visibility.Hidden;
            btnTreeSettings.Visibility = Visibility.Hidden;

            this.AllowDrop = true;
        }

        private void TreeViewItem_FocusableChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {

        }

        private void TreeViewItem_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void TreeViewItem_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void TreeViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void TreeViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
        }

        private void TreeViewItem_UnSelected(object sender, RoutedEventArgs e)
        {
        }

        private void TreeViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void TreeViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void TreeViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void TreeViewItem_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void TreeViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void TreeViewItem_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void TreeViewItem_PreviewDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void TreeViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            // A childless item has nothing to expand, so its toggle is hidden and never wired to
            // IsExpanded.
            if (!this.HasItems)
            {
                Expander.Visibility = Visibility.Hidden;
                return;
            }

            // These run on every Loaded event, so an item loaded more than once gets the handlers
            // attached again; each extra call only sets IsExpanded to the same value.
            Expander.Unchecked += new RoutedEventHandler(Expander_Unchecked);
            Expander.Checked += new RoutedEventHandler(Expander_Checked);
        }
        private void Expander_Unchecked(object sender, RoutedEventArgs e)
        {
            this.IsExpanded = false;
        }

        private void Expander_Checked(object sender, RoutedEventArgs e)
        {
            this.IsExpanded = true;
        }

        private void stackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover turns the label white and tints the row border.
            this.label.Foreground = Brushes.White;
            // An alpha of 50 out of 255 keeps the tint mostly transparent, so the tree background
            // still shows through.
            this.Bd.Background = new SolidColorBrush(Color.FromArgb(50, 205, 193, 255));
        }

        private void stackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Bd.Background = Brushes.Transparent;

            // Leaving restores the transparent border and the label's normal colour, undoing
            // stackPanel_MouseEnter.
            this.label.Foreground = new SolidColorBrush(Color.FromArgb(255, 186, 200, 220));
        }

        private void stackPanel_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void stackPanel_DragEnter(object sender, DragEventArgs e)
        {
            // FindResource throws if the storyboard is not in the resource lookup path, so both
            // drop-focus storyboards must be defined for this item.
            Storyboard myStoryboard = (Storyboard)this.FindResource("ShowDropFocus");

            this.BeginStoryboard(myStoryboard);

            this.AllowDrop = true;
        }

        private void stackPanel_DragLeave(object sender, DragEventArgs e)
        {
            Storyboard myStoryboard = (Storyboard)this.FindResource("HideDropFocus");

            this.BeginStoryboard(myStoryboard);
        }

        private void stackPanel_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // Only a DataObject carrying the FileDrop format is applied; everything inside the
                // try is guarded, so a failed cast refuses the drop instead of escaping the
                // handler.
                if ((e.Data is DataObject) &&
                    (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)))
                {
                    // source can be an array of files
                    string[] source = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                    // An empty list applies nothing, and only the highlight reset below runs.
                    if (source.Length > 0)
                    {
                        string subCat, mainCat, catID, catShort;
                        subCat = "";
                        mainCat = "";
                        catID = "";
                        catShort = "";

                        // A childless item with a Tag is a subcategory leaf whose Tag holds a
                        // CategoryModel, so all four values come from it.
                        if (Items.Count == 0 && Tag != null)
                        {
                            mainCat = ((CategoryModel)Tag).Category;
                            subCat = ((CategoryModel)Tag).SubCategory;
                            catID = ((CategoryModel)Tag).CatID;
                            catShort = ((CategoryModel)Tag).CatShort;
                        }
                        else
                        {
                            // Any other item is treated as a main category: the trimmed label is
                            // the name, subCat and catShort stay empty, and Tag must be a string
                            // or null for the cast to succeed.
                            mainCat = label.Content.ToString().Trim();
                            catID = (string)Tag;
                        }

                        // Every dropped path goes to the main window along with the category
                        // values chosen above.
                        WindowMain.self.applyCategory(source, mainCat, subCat, catID, catShort);                
                    }
                }
                else if (!(e.Data is DataObject) || !e.Data.GetDataPresent(System.Windows.DataFormats.Serializable))
                {
                    // A non-file drop that carries the Serializable format keeps its current
                    // effect; any other data is refused.
                    e.Effects = DragDropEffects.None;
                }
            }
            catch (Exception e1)
            {
                // A failure, such as a Tag whose type does not fit the cast of its branch, refuses
                // the drop.
                e.Effects = DragDropEffects.None;
            }

            // This runs whether the drop was applied, refused or failed, so the drop highlight is
            // always cleared.
            Storyboard myStoryboard = (Storyboard)this.FindResource("HideDropFocus");

            this.BeginStoryboard(myStoryboard);
        }

        private void stackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void stackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With either Ctrl key held, the click adds a category to the main window's focus
            // items instead of running a search.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Leaves pass category and subcategory from their CategoryModel; other items pass
                // the label text untrimmed, with an empty subcategory.
                if (Items.Count == 0 && Tag != null)
                {
                    WindowMain.self.AddCategoryFocusItem(((CategoryModel)Tag).Category, ((CategoryModel)Tag).SubCategory);
                }
                else
                    WindowMain.self.AddCategoryFocusItem(label.Content.ToString(), "");

            }
            else
            {
                this.IsSelected = true;

                if (Items.Count == 0 && Tag != null)
                {
                    // Leaf search keys join the two names with ":::", so Category "Drums" and
                    // SubCategory "Kick" give "Drums:::Kick".
                    WindowMain.self.category_subcategory_search = ((CategoryModel)Tag).Category + ":::" + ((CategoryModel)Tag).SubCategory;
                }
                else
                    WindowMain.self.category_subcategory_search = label.Content.ToString().Trim();

                // The search key must be set before FillResults runs, because FillResults is what
                // acts on the selection.
                WindowMain.self.FillResults(true);
            }
        }

        private void img_MouseLeftButtonup(object sender, MouseButtonEventArgs e)
        {

        }

        private void label_DoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        private void label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void btnTreeMouseUp_Add(object sender, MouseButtonEventArgs e)
        {
        }

        private void btnTreeDelete_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnTreeSettings_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
