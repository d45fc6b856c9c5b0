/*
 * Provides a disk-browsing tree node, built on TreeViewItem, that loads its children lazily and,
 * when clicked while its Expander is hidden, loads its name into a slot of the main window. Each
 * node keeps its full path in Tag. A node not yet opened holds a single null child, which the
 * Expanded handler replaces with real child nodes that carry their own null placeholders. The
 * other handlers recolor the node's parts or set flags and call methods on the shared
 * WindowMain.self instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;



namespace ElveZo
{
    /// <summary>
    /// TreeItemVST.xaml の相互作用ロジック
    /// </summary>
    public partial class TreeItemVST : TreeViewItem
    {
        public TreeItemVST () {
            InitializeComponent();
        }

        /// <summary>
        /// Once the Expander is visible, TreeViewItem_MouseLeftButtonUp stops treating clicks on
        /// this node as a plugin pick.
        /// </summary>
        private void btnTreeMouseUp_Add ( object sender, MouseButtonEventArgs e ) {
            Expander.Visibility = Visibility.Visible;
            Expander.IsChecked = true;
        }

        private void TreeViewItem_GotFocus ( object sender, RoutedEventArgs e ) {
        }

        private void TreeViewItem_LostFocus ( object sender, RoutedEventArgs e ) {
        }

        private void TreeViewItem_MouseEnter ( object sender, MouseEventArgs e ) {
        }


        private void TreeViewItem_MouseLeave ( object sender, MouseEventArgs e ) {
        }

        private void TreeViewItem_FocusableChanged ( object sender, DependencyPropertyChangedEventArgs e ) {
        }

        private void label_GotKeyboardFocus ( object sender, KeyboardFocusChangedEventArgs e ) {
            // The shared bFocus flag stays raised only while the label has keyboard focus, and is
            // cleared again when focus leaves.
            WindowMain.self.bFocus = true;
        }

        private void label_LostKeyboardFocus ( object sender, KeyboardFocusChangedEventArgs e ) {
            WindowMain.self.bFocus = false;
        }

        public void label_DoubleClick ( object sender, MouseButtonEventArgs e ) {
            // This handler is public and accepts null, so it can be called directly without event
            // args.
            if (e != null) e.Handled = true;
        }

        private void TreeViewItem_Expanded ( object sender, RoutedEventArgs e ) {
            object o = null;
            // A node holding only its null placeholder has never been listed; after the first
            // expansion this check fails, so expanding again keeps the loaded children and does
            // not read the disk again.
            if (Items.Count == 1 && Items[0] == o) {
                Items.Clear();

                try {
                    // Directories are added before files, so folders come first in the list.
                    string[] folders = System.IO.Directory.GetDirectories(Tag.ToString());
                    string[] files = System.IO.Directory.GetFiles(Tag.ToString());

                    List<string> dirs = folders.ToList();
                    List<string> fi = files.ToList();

                    dirs.AddRange(fi);

                    foreach (var dir in dirs) {
                        TreeItemVST item = new TreeItemVST();
                        // Only the part after the last backslash is shown, e.g.
                        // "C:\Plugins\Synth.dll" shows "Synth.dll"; with no backslash, LastIndexOf
                        // gives -1 and the whole string is kept.
                        item.label.Content = dir.Substring(dir.LastIndexOf("\\") + 1);
                        item.Tag = dir;
                        item.FontWeight = FontWeights.Normal;
                        // Every child, file or folder, gets a null placeholder so it shows as
                        // expandable and lists its own entries on first expansion.
                        item.Items.Add(o);
                        Items.Add(item);
                    }                 
                }

                catch (Exception) {

                }
            }
            // This runs whether or not listing happened, so the node opens even when it was
            // already filled or the listing threw.
            IsExpanded = true;
        }

        private void Expander_Unchecked ( object sender, RoutedEventArgs e ) {
            IsExpanded = false;
        }

        private void stackPanel_MouseEnter ( object sender, MouseEventArgs e ) {
            // The hover tint is applied only to unselected items, but the label turns white either
            // way.
            if (!TreeViewItem.IsSelected) stackPanel.Background = new SolidColorBrush(Color.FromArgb(50, 205, 193, 255));
            label.Foreground = Brushes.White;
        }

        private void stackPanel_MouseLeave ( object sender, MouseEventArgs e ) {
            // A selected item keeps its white label and gets a background with alpha 0; an
            // unselected one also has its label reset to the default blue-grey.
            if (TreeViewItem.IsSelected) {
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(0, 195, 183, 255));
            }
            else {
                stackPanel.Background = Brushes.Transparent;
                label.Foreground = new SolidColorBrush(Color.FromArgb(255, 186, 200, 220));
            }

        }

        private void stackPanel_GotFocus ( object sender, RoutedEventArgs e ) {
        }

        private void stackPanel_LostFocus ( object sender, RoutedEventArgs e ) {
        }

        private void stackPanel_DragEnter ( object sender, DragEventArgs e ) {
        }

        private void stackPanel_DragLeave ( object sender, DragEventArgs e ) {
            Bd.BorderBrush = Brushes.Transparent;
        }

        private void stackPanel_Drop ( object sender, DragEventArgs e ) {
        }

        private void TreeViewItem_Selected ( object sender, RoutedEventArgs e ) {

            // Only items without children are highlighted, so a node still holding its placeholder
            // child is not.
            if (!HasItems) {
                label.Foreground = Brushes.White;
                // gridAll is looked up in the applied control template, not in the XAML content.
                var control = this.Template.FindName("gridAll", this) as Grid;
                control.Background = new SolidColorBrush(Color.FromArgb(50, 210, 199, 255));            
            }
        }

         private void TreeViewItem_UnSelected ( object sender, RoutedEventArgs e ) {
            var control = this.Template.FindName("gridAll", this) as Grid;
            control.Background = Brushes.Transparent;

            label.Foreground = new SolidColorBrush(Color.FromArgb(255, 186, 214, 249));
            stackPanel.Background = Brushes.Transparent;
        }

        private void stackPanel_MouseLeftButtonUp ( object sender, MouseButtonEventArgs e ) {

        }

        private void stackPanel_MouseLeftButtonDown ( object sender, MouseButtonEventArgs e ) {
        }

        private void TreeViewItem_DoubleClick ( object sender, MouseButtonEventArgs e ) {

        }

        private void TreeViewItem_MouseLeftButtonUp ( object sender, MouseButtonEventArgs e ) {


            // Once btnTreeMouseUp_Add has shown the Expander, clicks on this item no longer assign
            // a plugin.
            if ( Expander.Visibility == Visibility.Visible )
            {
                return;
            }

            // The label text is read now, so the queued action uses the name shown at click time.
            string labelcontent = label.Content.ToString();
            // BeginInvoke queues the work, so the SnapFocus call below runs before it.
            App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => {
                
                // vstButtonNumber is used as 1-based. When its zero-based index equals m_nVstCnt
                // or the next index, the offset 0 or 1 is passed. For example, vstButtonNumber 5
                // with m_nVstCnt 4 gives index 4 and offset 0.
                if (WindowMain.self.vstButtonNumber - 1 == WindowMain.self.m_nVstCnt
                  || WindowMain.self.vstButtonNumber - 1 == WindowMain.self.m_nVstCnt + 1)
                    WindowMain.self.ChangeMonCheckCtrlsOpacity(false, WindowMain.self.vstButtonNumber - 1 - WindowMain.self.m_nVstCnt);
                WindowMain.self.vstSlots[WindowMain.self.vstButtonNumber - 1].Content = labelcontent;
                WindowMain.self.txtBoxVSTFilter.Text = "";
                WindowMain.self.grdVSTPicker.Visibility = Visibility.Hidden;
                // setupVSTPlugin gets the same zero-based index only after the slot text has been
                // set and the picker hidden.
                WindowMain.self.setupVSTPlugin(WindowMain.self.vstButtonNumber - 1);
                WindowMain.self.SetProcessTabStatusLight();
            }));
            WindowMain.self.SnapFocus();
        }

        private void TreeViewItem_Loaded ( object sender, RoutedEventArgs e )
        {
        }
        private void TreeViewItem_KeyUp ( object sender, KeyEventArgs e ) {
        }

        private void TreeViewItem_MouseRightButtonDown ( object sender, MouseButtonEventArgs e ) {
            // A right-click selects the item, which triggers TreeViewItem_Selected and its
            // highlight.
            IsSelected = true;           
        }

        private void imgFolder_Click ( object sender, RoutedEventArgs e ) {
        }

        private void TreeViewItem_MouseMove ( object sender, MouseEventArgs e ) {
        }

        private void imgMore_MouseLeftButtonUp ( object sender, MouseButtonEventArgs e ) {

        }

        private void label_MouseLeftButtonUp ( object sender, MouseButtonEventArgs e ) {

        }
        
        private void btnTreeDelete_Click ( object sender, RoutedEventArgs e ) {
        }
    }
}
