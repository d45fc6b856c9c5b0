/*
 * Implements one node of the sound library tree. A node is a top-level collection, a folder, a
 * sound file entry or a "Loading..." placeholder; the kind is read from the isSoundFile flag and
 * from which of the folder and collection icons is visible. Mouse, keyboard and drag events on a
 * node rename it, move nodes under it, add dropped files, or show its sound files in the main
 * window's result grid. WindowMain.self holds the shared state: the item being dragged, the focus
 * flag, and the isLibUpdated flag that records an unsaved library change. Children either exist as
 * tree items or wait as XML text in innerXML behind a placeholder child until the node is
 * expanded. An empty folder or collection is shown at half opacity throughout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Media;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Sid.Windows.Controls;

namespace ElveZo
{
    public partial class LibraryTreeItem : TreeViewItem
    {
        /// <summary>
        /// Holds the XML of children not yet built as tree items, which is parsed on expand and
        /// copied verbatim by BuildXML while a placeholder stands in. For a sound file added by a
        /// drop, it holds the same string as path.
        /// </summary>
        public string innerXML = "";
        /// <summary>
        /// When false on a top-level collection, BuildXML copies that collection's element out of
        /// libraryDefault.lib instead of walking its items. GotFocus loads the content through
        /// LoadLib when isLibFilebig is also set.
        /// </summary>
        public bool isContentLoaded = true;
        /// <summary>
        /// May hold an encrypted string, so most readers pass it through Encryption.Decrypt before
        /// using it as a file path or URL. An empty value is reported as the wrong account when
        /// clicked.
        /// </summary>
        public string path = "";//path of sound file
        /// <summary>
        /// A field initializer runs in every constructor, so WindowMain.self must already exist
        /// before any item is created.
        /// </summary>
        public string pathOfLib = $@"{WindowMain.self.GetMyDocPath()}\libraryDefault.lib";
        /// <summary>
        /// True once the item has gone through an export. BuildFolders uses it to decide which
        /// files to send again, and BuildXML writes it as the Exported attribute.
        /// </summary>
        public bool Exported = false;
        /// <summary>
        /// Shared by all items. DragEnter adds each item whose AllowDrop it switches off, and the
        /// next MouseMove on any item switches them all back on and empties the list.
        /// </summary>
        public static List<LibraryTreeItem> allowDrop;
        /// <summary>
        /// Marks a leaf entry for one sound file. Folders and collections have no flag of their own
        /// and are told apart by which icon is visible.
        /// </summary>
        public bool isSoundFile = false;
        public bool isHTTP = false;
        /// <summary>
        /// Together with isContentLoaded being false, makes GotFocus ask the main window to load
        /// the collection's content.
        /// </summary>
        public bool isLibFilebig = false;
        public bool isCloudPack = false;
        /// <summary>
        /// Set on a freshly added folder so that its Loaded handler opens the name editor once and
        /// then clears the flag.
        /// </summary>
        public bool EditMode = false;
        private List<ItemsToRemove> listItemsToRemove;
        /// <summary>
        /// Filled by BuildFolders during an export with the files that go through the transfer
        /// options, then handed to CopyFile in one call.
        /// </summary>
        private List<SelectedRow> listToTransfer;

        public LibraryTreeItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends "-1" to a name, or increments a one-digit number after its last hyphen. "beat"
        /// gives "beat-1", "beat-1" gives "beat-2" and "beat-9" gives "beat-10". "beat-10" and
        /// "beat-x" both get "-1" appended, giving "beat-10-1" and "beat-x-1".
        /// </summary>
        public string createNewName(string oldName)
        {
            string newName = oldName;
            if (oldName.Contains("-"))
            {
                // Takes the text after the last hyphen, e.g. "12" from "loop-12".
                string sNumber = oldName.Substring(oldName.LastIndexOf("-")).Replace("-", "");
                // LastIndexOf returns where that text starts, so this test holds only when the
                // suffix is a single character at the very end of the name.
                if (oldName.LastIndexOf(sNumber) == oldName.Length - 1)
                {
                    if (Char.IsDigit(sNumber, 0))
                    {
                        oldName = oldName.Replace("-" + sNumber, "");
                        newName = oldName + "-" + (Convert.ToInt32(sNumber) + 1).ToString();
                    }
                    else
                    {
                        newName = oldName + "-1";
                    }
                }
                else
                {
                    newName = oldName + "-1";
                }
            }
            else
            {
                newName = oldName + "-1";
            }
            return newName;
        }

        /// <summary>
        /// Adds an empty folder at the top of this node's children, under a name unique among them
        /// (e.g. "newFolder-1" when "newFolder" exists). A name that is blank after trimming adds
        /// nothing. The new item's EditMode makes its Loaded handler open the rename box straight
        /// away.
        /// </summary>
        public void addNewNode(string newNodeName, bool addlib)
        {
            if (newNodeName.Trim().Length > 0)
            {
                newNodeName = getNewName(newNodeName, this, null);

                LibraryTreeItem newItem = new LibraryTreeItem();
                newItem.label.Content = newNodeName;
                // Hiding the collection icon leaves the folder icon showing, and that icon is what
                // marks the new item as a folder for the other handlers.
                newItem.imgCollection.Visibility = Visibility.Collapsed;
                newItem.innerXML = "";
                newItem.AllowDrop = true;
                newItem.txtbox.Focusable = true;
                newItem.isSoundFile = false;
                newItem.EditMode = true;
                newItem.Opacity = 1.0;
                this.Items.Insert(0, newItem);

                // isLibUpdated records that the tree differs from what was last saved. Handlers
                // that change names, structure or expand state set it.
                WindowMain.isLibUpdated = true;
            }
        }

        /// <summary>
        /// Keeps a sound file entry selected when it takes focus. A large collection is loaded the
        /// first time it is focused, but only while its content is still marked as not loaded.
        /// </summary>
        private void TreeViewItem_GotFocus(object sender, RoutedEventArgs e)
        {
            if (isSoundFile)
            {
                IsSelected = true;
            }
            if (imgCollection.Visibility == Visibility.Visible && isLibFilebig && !isContentLoaded)
            {
                WindowMain.self.LoadLib(this);
            }
        }

        /// <summary>
        /// Folders and collections drop their selection when focus leaves, so selection stays only
        /// on sound files. The drag border and both insertion markers are cleared as well.
        /// </summary>
        private void TreeViewItem_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!isSoundFile)
            {
                IsSelected = false;
            }
            Bd.BorderBrush = Brushes.Transparent;
            HideRctUpper();
            HideRctLower();
        }

        private void TreeViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void TreeViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            HideRctUpper();
            HideRctLower();
        }

        private void TreeViewItem_MouseMove(object sender, MouseEventArgs e)
        {
            //This has to be done to prevent a crash
            if (allowDrop != null) //In the mouse move will prevent a crash
            {
                // Restores AllowDrop on every item that DragEnter switched off and empties the
                // shared list, so a rejection lasts only until the next mouse move over any item.
                foreach (LibraryTreeItem item in allowDrop)
                {
                    item.AllowDrop = true;
                }
                allowDrop.Clear();
            }

        }

        private void TreeViewItem_FocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// bFocus on the main window is raised while the label or the rename box has keyboard
        /// focus. It is cleared when the label loses focus or when a rename is applied with Return.
        /// </summary>
        private void label_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = true;
        }

        private void label_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = false;
        }

        /// <summary>
        /// Releasing the button over the row ends a pending internal drag, because Drop reads
        /// currentDraggingItem to tell an internal move from a file or data drop.
        /// </summary>
        private void stackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            WindowMain.self.currentDraggingItem = null;
        }

        /// <summary>
        /// Set by label_DoubleClick and read by the next button release on the label, which tells
        /// the second release of a double-click from a plain click.
        /// </summary>
        private bool m_isDoubleClick = false;

        /// <summary>
        /// A single click waits 100 ms before showing this node's files, so that a double-click can
        /// cancel it. label_DoubleClick stops and drops the timer. The release that follows finds
        /// m_isDoubleClick set, marks the event handled and resets the flag instead of starting a
        /// new timer.
        /// </summary>
        private void label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!m_isDoubleClick)
            {
                // Each click creates a new timer. With AutoReset off, Elapsed is raised only once.
                m_timer = new System.Timers.Timer();
                m_timer.AutoReset = false;
                m_timer.Interval = 100;
                // System.Timers.Timer raises Elapsed on a worker thread, so showFiles, which
                // touches the main window's controls, is run through the UI dispatcher.
                m_timer.Elapsed += (ss, ee) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        showFiles();
                    }));
                };
                m_timer.Start();
            }
            else
            {
                e.Handled = true;
            }
            m_isDoubleClick = false;
        }

        /// <summary>
        /// The pending single-click timer, or null when none is waiting.
        /// </summary>
        System.Timers.Timer m_timer;
        /// <summary>
        /// Switches a folder or collection into rename mode: the label and its icon are hidden, and
        /// the text box is filled with the current name and selected. Loaded also calls this with a
        /// null event for new folders, hence the null check. Sound files are not renamed, but their
        /// pending click timer is still cancelled.
        /// </summary>
        public void label_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
            }

            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer = null;
            }
            m_isDoubleClick = true;
            if (!isSoundFile)
            {
                Opacity = 1.0;
                WindowMain.self.bFocus = true;
                label.Visibility = Visibility.Hidden;
                txtbox.Visibility = Visibility.Visible;
                // isFolder and isCollection remember which icon was hidden, so the handlers that
                // end editing show the same icon again.
                if (imgFolder.Visibility == Visibility.Visible)
                {
                    isFolder = true;
                    imgFolder.Visibility = Visibility.Hidden;
                }
                if (imgCollection.Visibility == Visibility)
                {
                    isCollection = true;
                    imgCollection.Visibility = Visibility.Hidden;
                }
                txtbox.Text = label.Content.ToString();
                Keyboard.Focus(txtbox);
                txtbox.Focus();
                txtbox.SelectAll();
            }
        }

        bool isCollection = false;
        bool isFolder = false;
        /// <summary>
        /// Returns true when the text can be used unchanged as an XML element name. BuildXML writes
        /// each folder and collection name as an element, so the library format needs this. "Drums"
        /// passes, while "01 Drums" fails because of its leading digit and the space.
        /// </summary>
        public bool IsValidXmlString(string text)
        {
            try
            {
                XmlConvert.VerifyName(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary> 
        /// Cleans the input string from any HTML tags, extra spaces
        /// or any other unwanted characters or words. 
        /// </summary> 
        public string CleanInput(string strIn)
        {
            // Removes leading digits, then leading dots, then every character that is not a word
            // character, dot or hyphen, then any digits, dots or hyphens left at the start.
            // "01 Drums (old)" becomes "Drumsold", "1.x" becomes "x" and "1-x" becomes "x". An
            // empty result makes the callers skip the folder.
            try
            {
                string noDigitsAtFirstChar = System.Text.RegularExpressions.Regex.Replace(strIn, @"^\d+", "");
                string noDotsAtFirstChar = System.Text.RegularExpressions.Regex.Replace(noDigitsAtFirstChar, @"^\.+", "");
                string onlyNeededChar = System.Text.RegularExpressions.Regex.Replace(noDotsAtFirstChar, @"[^\w\.-]", "");
                return System.Text.RegularExpressions.Regex.Replace(onlyNeededChar, @"^[\d\.-]+", "");
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
        /// <summary>
        /// Escape keeps the old name and restores the label and the remembered icon. Return applies
        /// a non-empty entry.
        /// </summary>
        private void txtbox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                txtbox.Visibility = Visibility.Hidden;
                if (isFolder)
                {
                    imgFolder.Visibility = Visibility.Visible;
                    isFolder = false;
                }
                if (isCollection)
                {
                    isCollection = false;
                    imgCollection.Visibility = Visibility.Visible;
                }
                label.Visibility = Visibility.Visible;
            }
            else if (e.Key == Key.Return || e.Key == Key.Return)
            {
                // With an empty box, nothing is renamed and the editor stays open; only the
                // empty-folder dimming below still runs.
                if (!(txtbox.Text == ""))
                {
                    string oldName = Convert.ToString(label.Content);
                    // The new name is made unique among the siblings. Siblings with this item's
                    // own current name are skipped, so keeping the same name does not turn "beat"
                    // into "beat-1". The name becomes an XML element name in BuildXML, so it is
                    // cleaned as the folder names are; a name that cleans to nothing is kept.
                    string typed = txtbox.Text.Trim();
                    if (!IsValidXmlString(typed))
                        typed = CleanInput(typed);
                    if (typed.Length == 0)
                        typed = oldName;
                    string newName = getNewName(typed, (TreeViewItem)Parent, this);
                    label.Content = newName;
                    // The comparison ignores case, so changing only the case of letters updates
                    // the label without flagging the library as changed.
                    if (!newName.ToLower().Equals(oldName.ToLower()))
                    {
                        WindowMain.isLibUpdated = true;
                    }
                    label.Visibility = Visibility.Visible;
                    txtbox.Visibility = Visibility.Hidden;
                    if (isFolder)
                    {
                        imgFolder.Visibility = Visibility.Visible;
                        isFolder = false;
                    }
                    if (isCollection)
                    {
                        isCollection = false;
                        imgCollection.Visibility = Visibility.Visible;
                    }
                    WindowMain.self.bFocus = false;
                    e.Handled = true;
                }

                // A folder or collection with no children is dimmed to half opacity. The same rule
                // is applied after collapse, expand, drop and removal.
                if (Items.Count == 0)
                {
                    Opacity = 0.5;
                }

            }
        }

        /// <summary>
        /// Leaving the box ends editing for folders and collections without applying the typed
        /// text; only Return renames.
        /// </summary>
        private void txtbox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!isSoundFile)
            {
                label.Visibility = Visibility.Visible;
                txtbox.Visibility = Visibility.Hidden;
                if (isFolder)
                {
                    imgFolder.Visibility = Visibility.Visible;
                    isFolder = false;
                }
                if (isCollection)
                {
                    isCollection = false;
                    imgCollection.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// CreateChildNode gives placeholders this exact label, and the test compares the label
        /// alone.
        /// </summary>
        static private bool IsDummyItem(LibraryTreeItem item)
        {
            // A dummy item is used to so that the expander is
            // displayed on the tree view item.
            if (item.label.Content.Equals("Loading..."))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only dims an empty node; collapsing never restores full opacity.
        /// </summary>
        private void TreeViewItem_Collapsed(object sender, RoutedEventArgs e)
        {
            if (Items.Count == 0)
            {
                Opacity = 0.5;
            }
        }

        /// <summary>
        /// Setting IsExpanded and isLibUpdated lets the expand state be saved, because BuildXML
        /// writes IsExpanded for each folder.
        /// </summary>
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            IsExpanded = true;
            WindowMain.isLibUpdated = true;

            // Remove the dummy child item and replace it
            // with the current childs of this directory.
            if (Items.Count == 1 && IsDummyItem(Items[0] as LibraryTreeItem))
            {
                LibraryTreeItem innerTreeNode = Items[0] as LibraryTreeItem;
                Items.Clear();

                // CreateChildNode stores either a DirectoryInfo or some other object in the
                // placeholder's Tag. A directory is read from disk together with its sound files;
                // any other Tag means the children come from innerXML.
                if (innerTreeNode.Tag is DirectoryInfo)
                {
                    BuildNodes(this, (innerTreeNode.Tag as DirectoryInfo), true);
                }
                else
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        // innerXML holds a run of sibling elements with no single root, so it is
                        // wrapped in a Node element before parsing. Malformed XML is ignored and
                        // leaves the node with no children.
                        doc.LoadXml("<Node>" + innerXML + "</Node>");
                        XmlNode startNode = doc.ChildNodes[0];
                        if (startNode == null)
                            return;

                        // WindowMain's BuildNodes turns the wrapper's child elements into tree
                        // items. The directory-reading overload with the same name is the one in
                        // this class.
                        WindowMain.self.BuildNodes(this, startNode);
                    }
                    catch (XmlException)
                    {

                    }
                }
            }
            if (Items.Count == 0)
            {
                Opacity = 0.5;
            }
        }

        /// <summary>
        /// Recording a collapse as a library change keeps the saved IsExpanded attribute in step.
        /// </summary>
        private void Expander_Unchecked(object sender, RoutedEventArgs e)
        {
            IsExpanded = false;
            WindowMain.isLibUpdated = true;
        }

        /// <summary>
        /// Hovering shows the add and delete buttons on folders and collections; a collection shows
        /// the settings button in place of delete. The remove menu header is set here to match the
        /// hovered kind.
        /// </summary>
        private void stackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            label.Foreground = Brushes.White;
            if (!isSoundFile)
            {
                btnTreeAdd.Visibility = Visibility.Visible;
                rctSeparator.Visibility = Visibility.Visible;
                btnTreeDelete.Visibility = Visibility.Visible;
                mnuRemoveFromLibrary.Header = " Remove this folder";
                if (imgCollection.Visibility == Visibility.Visible)
                {
                    // The collection's name goes into the header, e.g. " Remove Collection named
                    // 'Drums'".
                    mnuRemoveFromLibrary.Header = " Remove Collection named '" + label.Content?.ToString() + "'";
                    btnTreeDelete.Visibility = Visibility.Collapsed;
                    btnTreeSettings.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Sound files get a translucent tint instead of buttons.
                Bd.Background = new SolidColorBrush(Color.FromArgb(50, 205, 193, 255));
                mnuRemoveFromLibrary.Header = " Remove (DEL)";
            }
        }

        private void stackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            Bd.Background = Brushes.Transparent;
            label.Foreground = new SolidColorBrush(Color.FromArgb(255, 186, 200, 220));
            btnTreeAdd.Visibility = Visibility.Hidden;
            btnTreeDelete.Visibility = Visibility.Hidden;
            btnTreeSettings.Visibility = Visibility.Collapsed;
            rctSeparator.Visibility = Visibility.Hidden;
            HideRctUpper();
            HideRctLower();
        }

        private void stackPanel_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void stackPanel_LostFocus(object sender, RoutedEventArgs e)
        {
            HideRctUpper();
            HideRctLower();
        }

        /// <summary>
        /// Decides on entry whether this item will accept the drag. A rejection sets Effects to
        /// None, switches off AllowDrop and registers the item in the shared allowDrop list so
        /// MouseMove can restore it. File drags are checked only when exactly one file is dragged:
        /// a .db file or a local directory is refused. A tree-item array is refused when an item is
        /// this node, already exists here by path or folder name, contains this node, or already
        /// has this node as parent.
        /// </summary>
        private void stackPanel_DragEnter(object sender, DragEventArgs e)
        {
            if (allowDrop == null)
            {
                allowDrop = new List<LibraryTreeItem>();
            }
            // Folders and collections show a green border while a drag is over them.
            if (imgFolder.Visibility == Visibility.Visible || imgCollection.Visibility == Visibility.Visible)
            {
                BrushConverter bc = new BrushConverter();
                Brush colornew = (Brush)bc.ConvertFromString("#FFA2AF84");
                Bd.BorderBrush = colornew;
            }

            if (e.Data is DataObject && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null)
                {
                    if (files.Length == 1)
                    {
                        foreach (string file in files)
                        {
                            string newPath = file;
                            // Strings starting with "http" are treated as URLs and are never
                            // looked up on disk.
                            if (!newPath.StartsWith("http"))
                            {
                                if (new FileInfo(newPath).Extension.Equals(".db"))
                                {
                                    this.AllowDrop = false; //To Prevent Problems on Drop
                                    allowDrop.Add(this);
                                    e.Effects = DragDropEffects.None;
                                    return;
                                }

                                // The local path may be stored encrypted and with a substituted
                                // root, so it is decrypted and resolved before its attributes are
                                // read.
                                FileAttributes attr = File.GetAttributes(WindowMain.self.substPath(Encryption.Decrypt(newPath)));
                                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                                {
                                    this.AllowDrop = false; //To Prevent Problems on Drop
                                    allowDrop.Add(this);
                                    e.Effects = DragDropEffects.None;
                                    return;
                                }
                            }
                            else
                            {
                                int lastSlash = newPath.LastIndexOf("/");
                                if (lastSlash < 0) return;

                                string nameWithExtension = newPath.Substring(lastSlash + 1);
                                int lastPeriod = nameWithExtension.LastIndexOf(".");
                                if (lastPeriod < 0) return;

                                string extension = nameWithExtension.Substring(lastPeriod);
                                if (extension == "")
                                {
                                    return;
                                }

                                if (extension.Equals(".db"))
                                {
                                    this.AllowDrop = false; //To Prevent Problems on Drop
                                    allowDrop.Add(this);
                                    e.Effects = DragDropEffects.None;
                                    return;
                                }

                                if (extension.Equals(""))
                                {
                                    this.AllowDrop = false; //To Prevent Problems on Drop
                                    allowDrop.Add(this);
                                    e.Effects = DragDropEffects.None;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            else if (e.Data is DataObject && e.Data.GetDataPresent(DataFormats.Serializable))
            {
                // The carried data is read as a LibraryTreeItem array; an empty array is refused.
                LibraryTreeItem[] arrtreeitem = (LibraryTreeItem[])e.Data.GetData(DataFormats.Serializable);
                if (arrtreeitem.Length > 0)
                {
                    for (int i = 0; i < arrtreeitem.Length; i++)
                    {
                        LibraryTreeItem treeitemNew = arrtreeitem[i];
                        if (!treeitemNew.Equals(this))
                        {
                            // Duplicate checks look only at the direct children of the drop
                            // location. For a sound file target, that is its parent's child list.
                            if (treeitemNew.isSoundFile)
                            {
                                if (checkSoundFileExist(treeitemNew.path)) //If duplicate exists..
                                {
                                    this.AllowDrop = false; //To Prevent Problems on Drop
                                    allowDrop.Add(this);
                                    e.Effects = DragDropEffects.None;
                                    return;
                                }
                            }
                            else
                            {
                                if (checkFolderExist(treeitemNew.label.Content.ToString())) //If duplicate exists..
                                {
                                    this.AllowDrop = false; //To Prevent Problems on Drop
                                    allowDrop.Add(this);
                                    e.Effects = DragDropEffects.None;
                                    return;
                                }
                            }
                            bool isAllowed = true;
                            // CheckParent clears isAllowed when this node lies anywhere inside the
                            // dragged subtree, which would otherwise let a folder move into its
                            // own descendant.
                            CheckParent(ref isAllowed, treeitemNew);
                            if (!isAllowed) //Must be ok to drop..
                            {
                                this.AllowDrop = false; //To Prevent Problems on Drop
                                allowDrop.Add(this);
                                e.Effects = DragDropEffects.None;
                                return;

                            }
                            // Dropping an item onto the node that already holds it is refused.
                            if (treeitemNew.Parent.Equals(this))
                            {
                                this.AllowDrop = false; //To Prevent Problems on Drop
                                allowDrop.Add(this);
                                e.Effects = DragDropEffects.None;
                                return;
                            }

                        }
                        else
                        {
                            this.AllowDrop = false; //To Prevent Problems on Drop
                            allowDrop.Add(this);
                            e.Effects = DragDropEffects.None;
                            return;
                        }
                    }
                }
                else
                {
                    this.AllowDrop = false; //To Prevent Problems on Drop
                    allowDrop.Add(this);
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }

            // Only a sound file target shows the upper marker line, since a file dropped on a
            // sound file is inserted at its position. Folders and collections use the border set
            // above instead.
            if (imgFolder.Visibility != Visibility.Visible && imgCollection.Visibility != Visibility.Visible)
            {
                Storyboard story = (Storyboard)FindResource("ShowRctUpper");
                BeginStoryboard(story);
            }
            // Reaching this point means the drag is accepted.
            this.AllowDrop = true;
        }

        /// <summary>
        /// The markers fade through storyboards looked up in the item's resources. FindResource
        /// throws when a resource is missing.
        /// </summary>
        private void HideRctUpper()
        {
            Storyboard story = (Storyboard)FindResource("HideRctUpper");
            BeginStoryboard(story);
        }

        private void HideRctLower()
        {
            Storyboard story = (Storyboard)FindResource("HideRctLower");
            BeginStoryboard(story);
        }

        private void stackPanel_DragLeave(object sender, DragEventArgs e)
        {
            Bd.BorderBrush = Brushes.Transparent;
            HideRctUpper();
            HideRctLower();
        }

        /// <summary>
        /// Matches the stored path, ignoring case, against the direct children of this node. When
        /// this is a sound file, its parent's children are searched instead, so a sound file target
        /// tests the list a dropped file would join. Deeper levels are not searched.
        /// </summary>
        public bool checkSoundFileExist(string path) //check only on root..
        {
            LibraryTreeItem parentC = this;
            if (isSoundFile)
            {
                parentC = (LibraryTreeItem)Parent;
            }
            bool isFound = false;
            foreach (LibraryTreeItem item in parentC.Items)
            {
                if (item.isSoundFile && item.path.ToLower().Equals(path.ToLower()))
                {
                    isFound = true;
                    break;
                }
            }
            return isFound;
        }

        /// <summary>
        /// Matches a folder or collection name, ignoring case, among this node's direct children;
        /// sound files are ignored.
        /// </summary>
        public bool checkFolderExist(string name)
        {
            bool isFound = false;
            foreach (LibraryTreeItem item in Items)
            {
                if (!item.isSoundFile && item.label.Content.ToString().ToLower().Equals(name.ToLower()))
                {
                    isFound = true;
                    break;
                }
            }
            return isFound;
        }

        /// <summary>
        /// Depth-first search for child anywhere below parent, descending only into non-sound items
        /// and stopping as soon as it is found. Drop uses it to keep a folder out of its own
        /// subtree.
        /// </summary>
        private bool childItemCheck(LibraryTreeItem parent, LibraryTreeItem child)
        {
            bool isFound = false;
            if (!parent.isSoundFile)
            {
                foreach (LibraryTreeItem item in parent.Items)
                {
                    if (item == child)
                    {
                        isFound = true;
                    }
                    else
                    {
                        if (!item.isSoundFile)
                        {
                            isFound = childItemCheck(item, child);
                        }
                    }
                    if (isFound) break;
                }
            }
            return isFound;
        }
        /// <summary>
        /// Handles three kinds of drop in this order. First, a folder or collection dragged inside
        /// the tree, taken from currentDraggingItem. Second, files or URLs from outside. Third,
        /// tree items carried as serializable data. A dragged sound file skips the first branch and
        /// falls through to the data checks. Afterwards the node is shown fully opaque if it has
        /// children, or dimmed if it is an empty folder or collection. Every exception is
        /// swallowed, so a failing drop leaves the tree as far as it got.
        /// </summary>
        private void stackPanel_Drop(object sender, DragEventArgs e)
        {
            try
            {
                stackPanel.Background = Brushes.Transparent;
                Bd.BorderBrush = Brushes.Transparent;
                string strParent = (string)label.Content;
                // currentDraggingItem is cleared right after it is read, so a later drop cannot
                // reuse it.
                LibraryTreeItem treeitemDragging = WindowMain.self.currentDraggingItem;
                if (treeitemDragging != null)
                {
                    if (treeitemDragging.isSoundFile)
                    {
                        if (!treeitemDragging.Exported)
                        {
                            treeitemDragging.Opacity = 1.0;
                        }
                    }
                }
                WindowMain.self.currentDraggingItem = null;
                if (treeitemDragging != null && !treeitemDragging.isSoundFile)
                {
                    // Onto a folder or collection, the dragged node becomes its last child, unless
                    // this target lies inside the dragged subtree.
                    if (!isSoundFile && treeitemDragging != null)
                    {
                        bool isFound = childItemCheck(treeitemDragging, this);
                        if (!isFound)
                        {
                            LibraryTreeItem parenttreearr;
                            if ((parenttreearr = treeitemDragging.Parent as LibraryTreeItem) != null)
                            {
                                // The old parent is dimmed when the moved node was its only child,
                                // since the parent becomes empty.
                                if (parenttreearr.Items.Count == 1)
                                {
                                    parenttreearr.Opacity = 0.5;
                                }
                                // A WPF element can have only one logical parent, so the node is
                                // removed from its old parent before it is added here.
                                parenttreearr.Items.Remove(treeitemDragging);
                                RemoveDummyChildItem(this);
                                Items.Add(treeitemDragging);
                            }
                            else //We are dragging a collection into a folder or collection
                            {
                                // A node whose parent is not a tree item sits at the top level,
                                // which makes it a collection. After confirmation it leaves the
                                // top level and becomes a folder of this node, with its icons and
                                // flags switched to match.
                                string verb = $"\r\nMove Collection ‘{treeitemDragging.label.Content}’ into a subfolder of Collection ‘{label.Content}’?";
                                // The question calls the target a folder whenever its folder icon
                                // is not collapsed.
                                if (imgFolder.Visibility != Visibility.Collapsed)
                                {
                                    verb = $"\r\nMove Collection ‘{treeitemDragging.label.Content}’ into a subfolder of Folder ‘{label.Content}’?";
                                }
                                if (WindowMain.ShowQuestion(verb) == TaskDialogResult.Yes)
                                {
                                    // Removing from the main tree first is likewise needed before
                                    // the item can be added under this node.
                                    WindowMain.self.treeCollections.Items.Remove(treeitemDragging);
                                    RemoveDummyChildItem(this);
                                    treeitemDragging.imgCollection.Visibility = Visibility.Collapsed;
                                    treeitemDragging.imgFolder.Visibility = Visibility.Visible;
                                    treeitemDragging.isCollection = false;
                                    treeitemDragging.isFolder = true;
                                    treeitemDragging.isSoundFile = false;
                                    Items.Add(treeitemDragging);
                                }
                            }
                        }
                    }
                    else if (isSoundFile)
                    {
                        // Onto a sound file, the dragged folder joins the sound file's parent
                        // instead, with the same subtree guard applied to that parent.
                        bool isFound = childItemCheck(treeitemDragging, (LibraryTreeItem)Parent);
                        if (!isFound)
                        {
                            LibraryTreeItem parenttreearr;
                            if ((parenttreearr = treeitemDragging.Parent as LibraryTreeItem) != null)
                            {
                                if (parenttreearr.Items.Count == 1)
                                {
                                    parenttreearr.Opacity = 0.5;
                                }
                                parenttreearr.Items.Remove(treeitemDragging);
                                RemoveDummyChildItem(this);
                                ((LibraryTreeItem)Parent).Items.Add(treeitemDragging);
                            }
                        }
                    }
                }
                else if (e.Data is DataObject && e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // Large drops get feedback: 100 to 999 files show a wait window, and 1000 or
                    // more first ask for confirmation and cancel the drop on No.
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (files != null)
                    {
                        if (files.Length > 0)
                        {
                            WindowPleaseWait ms = new WindowPleaseWait();
                            if (files.Length >= 100 && files.Length < 1000)
                            {
                                ms.txtProgress.Text = "Please wait...";
                                ms.Show();
                            }
                            else if (files.Length >= 1000)
                            {
                                if (WindowMain.ShowQuestion("That is a lot of files you are trying to add to a 'Collection' that wasn't designed for mass files and will take a long time to populate. Do You you want to continue?", "Consider using 'Groups' in the future.") == TaskDialogResult.Yes)
                                {
                                    ms.txtProgress.Text = "Please wait...";
                                    ms.Show();
                                }
                                else
                                {
                                    e.Effects = DragDropEffects.None;
                                    return;
                                }
                            }
                            int counter = 0;
                            foreach (string fileTemp in files)
                            {
                                string newPath = fileTemp;
                                string sName;
                                if (!newPath.StartsWith("http"))
                                {
                                    // Local directories in the drop are skipped; only files become
                                    // entries.
                                    FileAttributes attr2 = File.GetAttributes(newPath);
                                    if ((attr2 & FileAttributes.Directory) == FileAttributes.Directory)
                                    {
                                        continue;
                                    }
                                    sName = new FileInfo(newPath).Name;
                                }
                                else
                                {
                                    // A URL entry is named after its last path segment. A URL
                                    // without a slash or period returns from the handler at that
                                    // point, so later files, the status message and the closing of
                                    // the wait window are not reached.
                                    int lastSlash = newPath.LastIndexOf("/");
                                    if (lastSlash < 0) return;

                                    string nameWithExtension = newPath.Substring(lastSlash + 1);
                                    int lastPeriod = nameWithExtension.LastIndexOf(".");
                                    if (lastPeriod < 0) return;

                                    string extension = nameWithExtension.Substring(lastPeriod);
                                    if (extension == "")
                                    {
                                        return;
                                    }

                                    sName = nameWithExtension;
                                }
                                // A path already present among the target's direct children is
                                // skipped, so dropping the same files twice adds them only once.
                                if (!checkSoundFileExist(newPath))
                                {
                                    string httpPathNew = newPath;

                                    // The entry is built as a sound file named after the file,
                                    // with its folder, collection and add controls hidden.
                                    LibraryTreeItem itemTemp = new LibraryTreeItem();
                                    itemTemp.label.Content = sName;
                                    itemTemp.imgCollection.Visibility = Visibility.Collapsed;
                                    itemTemp.imgFolder.Visibility = Visibility.Collapsed;
                                    itemTemp.btnTreeAdd.Visibility = Visibility.Collapsed;

                                    // A URL that is not yet encrypted and contains both substrings
                                    // tested here is stored encrypted; all other paths are stored
                                    // as dropped.
                                    if (!Encryption.IsEncrypt(httpPathNew) && httpPathNew.ToLower().StartsWith("http") && httpPathNew.ToLower().Contains("googleapi") && httpPathNew.ToLower().Contains("cloudpacks"))
                                    {
                                        httpPathNew = Encryption.EncryptWithEncryptedString(newPath);
                                    }

                                    itemTemp.innerXML = httpPathNew;

                                    itemTemp.path = httpPathNew;

                                    itemTemp.AllowDrop = true;
                                    itemTemp.isSoundFile = true;
                                    itemTemp.isHTTP = true;
                                    if (!itemTemp.Equals(this))
                                    {
                                        if (treeitemDragging != null)
                                        {
                                            // globalParent is set to the dragged item's parent
                                            // only for the deleteNode call, which receives the new
                                            // entry's path, and is cleared straight after.
                                            WindowMain.self.globalParent = (LibraryTreeItem)treeitemDragging.Parent;
                                        }
                                        WindowMain.self.deleteNode(itemTemp.path);
                                        WindowMain.self.globalParent = null;
                                        // On a sound file target, the new entry is inserted at the
                                        // target's index in its parent, so it lands just above the
                                        // target. Otherwise it is appended to this node.
                                        if (isSoundFile)
                                        {
                                            int iIndex = ((LibraryTreeItem)Parent).Items.IndexOf(this);
                                            LibraryTreeItem treeitemArr = (LibraryTreeItem)Parent;
                                            RemoveDummyChildItem(treeitemArr);
                                            treeitemArr.Items.Insert(iIndex, itemTemp);
                                            if (itemTemp.isSoundFile)
                                            {
                                                if (!itemTemp.Exported)
                                                {
                                                    itemTemp.Opacity = 1.0;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            RemoveDummyChildItem(this);
                                            Items.Add(itemTemp);
                                            if (itemTemp.isSoundFile)
                                            {
                                                if (!itemTemp.Exported)
                                                {
                                                    itemTemp.Opacity = 1.0;
                                                }
                                            }
                                        }
                                        WindowMain.isLibUpdated = true;
                                        counter++;
                                    }
                                }
                            }
                            // The status line counts only entries actually added, so skipped
                            // duplicates and directories are not included.
                            if (counter > 1)
                            {
                                WindowMain.self.SetMark(counter.ToString() + " items added to 'Collection'");
                            }
                            else if (counter == 1)
                            {
                                WindowMain.self.SetMark(counter.ToString() + " item added to 'Collection'");
                            }
                            WindowMain.self.bPreventOperation = false;

                            if (ms.IsVisible)
                            {
                                ms.Close();
                            }
                        }
                        else
                        {
                            e.Effects = DragDropEffects.None;
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                    }
                }
                else if (e.Data is DataObject && e.Data.GetDataPresent(DataFormats.Serializable))
                {
                    // Each carried item other than this node moves here. A top-level collection is
                    // instead offered to become a folder, as in the first branch.
                    LibraryTreeItem[] arrtreeitem = (LibraryTreeItem[])e.Data.GetData(DataFormats.Serializable);
                    if (arrtreeitem.Length > 0)
                    {
                        for (int i = 0; i < arrtreeitem.Length; i++)
                        {
                            LibraryTreeItem treeitem = arrtreeitem[i];
                            if (!treeitem.Equals(this))
                            {
                                if (treeitem.Parent != WindowMain.self.treeCollections)
                                {
                                    // The previous parent is dimmed when the moved item was its
                                    // only child.
                                    if (((TreeViewItem)treeitem.Parent).Items.Count == 1)
                                    {
                                        ((TreeViewItem)treeitem.Parent).Opacity = 0.5;
                                    }
                                    ((TreeViewItem)treeitem.Parent).Items.Remove(treeitem);
                                    RemoveDummyChildItem(this);
                                    Items.Add(treeitem);
                                    if (treeitem.isSoundFile)
                                    {
                                        if (!treeitem.Exported)
                                        {
                                            treeitem.Opacity = 1.0;
                                        }
                                    }
                                }
                                else //We are dragging a collection into a folder or collection
                                {
                                    string verb = $"\r\nMove Collection ‘{treeitem.label.Content}’ into a subfolder of Collection ‘{label.Content}’?";
                                    if (imgFolder.Visibility != Visibility.Collapsed)
                                    {
                                        verb = $"\r\nMove Collection ‘{treeitem.label.Content}’ into a subfolder of Folder ‘{label.Content}’?";
                                    }
                                    if (WindowMain.ShowQuestion(verb) == TaskDialogResult.Yes)
                                    {
                                        WindowMain.self.treeCollections.Items.Remove(treeitem);
                                        RemoveDummyChildItem(this);
                                        treeitem.imgCollection.Visibility = Visibility.Collapsed;
                                        treeitem.imgFolder.Visibility = Visibility.Visible;
                                        treeitem.isCollection = false;
                                        treeitem.isFolder = true;
                                        treeitem.isSoundFile = false;
                                        Items.Add(treeitem);
                                    }
                                }
                                WindowMain.isLibUpdated = true;
                            }
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
                if (Items.Count > 0)
                {
                    Opacity = 1.0;
                }
                else
                {
                    if (!isSoundFile)
                    {
                        Opacity = 0.5;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Removes a lone "Loading..." placeholder so the node holds only real children before one
        /// is added. No children are built from innerXML here.
        /// </summary>
        private void RemoveDummyChildItem(LibraryTreeItem node)
        {
            // Remove the dummy child item and replace it
            // with the current childs of this directory.
            if (node.Items.Count == 1 && IsDummyItem(node.Items[0] as LibraryTreeItem))
            {
                node.Items.RemoveAt(0);
            }
        }

        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            WindowMain.self.TabState = 4;//move program into library box..
        }

        /// <summary>
        /// Clears the ctrl-click highlight from a collection when it loses selection.
        /// </summary>
        private void TreeViewItem_UnSelected(object sender, RoutedEventArgs e)
        {
            if (imgCollection.Visibility == Visibility.Visible)
            {
                Bd.BorderBrush = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Records where the press happened and which item was pressed; this is the start of a
        /// possible drag, which Drop and the main window read.
        /// </summary>
        private void stackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowMain.self.startPeekTreePoint = e.GetPosition(null);
            WindowMain.self.currentDraggingItem = this;
        }

        /// <summary>
        /// Double-clicks that did not start on a TextBlock are marked handled here, so only
        /// double-clicks on text go on to the rename handling.
        /// </summary>
        private void TreeViewItem_PreviewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(e.OriginalSource is TextBlock))
            {
                e.Handled = true;
            }
        }

        private void TreeViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Ctrl-click on a collection selects it with a yellow-green border and stops there. For a
        /// sound file, the path is checked first: an empty path, or one whose decrypted form begins
        /// with "Encrypted -", is not played and a status message says why. Otherwise the current
        /// sound is stopped and the file goes to dgdGlobalRowChanged as a SelectedRow holding its
        /// name and folder.
        /// </summary>
        private void TreeViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (imgCollection.Visibility == Visibility.Visible)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    Bd.BorderBrush = Brushes.YellowGreen;
                    IsSelected = true;
                    e.Handled = true;
                    return;
                }
            }
            if (isSoundFile)
            {
                // An entry with no path cannot be resolved, so it is reported before any
                // decryption is tried.
                if (this.path == String.Empty)
                {
                    WindowMain.self.lblWaveForm.Content = "Wrong User Account";
                    return;
                }
                // A path that still begins with "Encrypted -" after decryption is reported as the
                // wrong account when the user is logged in, and as not logged in otherwise.
                if (Encryption.Decrypt(path).StartsWith("Encrypted -"))
                {
                    if (WindowMain.self.IsLoggedinToWP)
                    {
                        WindowMain.self.lblWaveForm.Content = "Wrong User Account";
                    }
                    else
                    {
                        WindowMain.self.lblWaveForm.Content = "Not Logged In";
                    }
                    return;
                }
                Bd.BorderBrush = Brushes.Gray;
                SelectedRow sr = new SelectedRow();
                sr.sSourceFilename = label.Content.ToString();
                string pathNew = Encryption.Decrypt(path);
                if (!pathNew.StartsWith("http"))
                {
                    FileInfo file = new FileInfo(WindowMain.self.substPath(pathNew));
                    sr.sFolder = file.DirectoryName;
                }
                else
                {
                    pathNew = pathNew.Replace("\\", "/");
                    int lastSlash = pathNew.LastIndexOf("/");
                    if (lastSlash < 0) return;

                    string nameWithoutExtension = pathNew.Substring(0, lastSlash);
                    sr.sFolder = nameWithoutExtension;
                }

                WindowMain.self._SoundPlayer.Stop();
                // _isPeekTreeHidable is held false for the duration of the row change and set back
                // to true afterwards.
                WindowMain.self._isPeekTreeHidable = false;
                WindowMain.self.TabState = 4;
                WindowMain.self.dgdGlobalRowChanged(sr);
                WindowMain.self._isPeekTreeHidable = true;
            }
            else if (txtbox.Visibility == Visibility.Visible)
            {
                // A click on a folder that is being renamed returns keyboard focus to its text
                // box.
                Keyboard.Focus(txtbox);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Resets the row to its idle look each time it is loaded. An item created with EditMode
        /// set opens its rename box once. The focus request for a visible item is queued on the
        /// dispatcher at Render priority rather than made at once.
        /// </summary>
        private void TreeViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            txtbox.Visibility = Visibility.Collapsed;
            // The rectangles are checked first because the hide storyboards animate them.
            if (rctUpper != null && rctLower != null)
            {
                HideRctUpper();
                HideRctLower();
            }
            rctSeparator.Visibility = Visibility.Hidden;
            btnTreeAdd.Visibility = Visibility.Hidden;
            btnTreeDelete.Visibility = Visibility.Hidden;
            btnTreeSettings.Visibility = Visibility.Collapsed;

            txtbox.Visibility = Visibility.Collapsed;
            if (EditMode)
            {
                EditMode = false;
                label_DoubleClick(label, null);
                if (Visibility == Visibility.Visible)
                {
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        Keyboard.Focus(txtbox);
                    }), System.Windows.Threading.DispatcherPriority.Render);
                }
            }
        }

        /// <summary>
        /// Collapses every optional menu item, then shows the ones for this node's kind.
        /// Collections get the file, export, database and cleanup entries; folders get new folder,
        /// remove, sort and make-root; sound files get remove and show in Explorer. Mark as
        /// untransferred stays enabled except on a sound file that has not been exported.
        /// </summary>
        private void TreeViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            mnuRemoveMissingFilesfromLibrary.Visibility = Visibility.Collapsed;
            mnuCreateNewFolder.Visibility = Visibility.Collapsed;
            mnuImportFolderStructure.Visibility = Visibility.Collapsed;
            mnuExportLibrary.Visibility = Visibility.Collapsed;
            separator.Visibility = Visibility.Collapsed;
            mnuRemoveFromLibrary.Visibility = Visibility.Collapsed;
            mnuShowInExplorer.Visibility = Visibility.Collapsed;
            mnuSaveLibFile.Visibility = Visibility.Collapsed;
            mnuImportLibFile.Visibility = Visibility.Collapsed;
            mnuCreateDatabasefromLibrary.Visibility = Visibility.Collapsed;
            mnuSortNode.Visibility = Visibility.Collapsed;
            mnuMakeRootCollection.Visibility = Visibility.Collapsed;

            mnuMarkUnTransfered.IsEnabled = true;
            mnuMarkUnTransfered.Opacity = 1.0;
            if (isSoundFile)
            {
                if (!Exported)
                {
                    mnuMarkUnTransfered.IsEnabled = false;
                    mnuMarkUnTransfered.Opacity = 0.7;
                }
            }

            if (imgCollection.Visibility == Visibility.Visible)
            {
                mnuCreateNewFolder.Visibility = Visibility.Visible;
                mnuImportFolderStructure.Visibility = Visibility.Visible;
                mnuExportLibrary.Visibility = Visibility.Visible;
                mnuSaveLibFile.Visibility = Visibility.Visible;
                mnuImportLibFile.Visibility = Visibility.Visible;
                separator.Visibility = Visibility.Visible;
                mnuCreateDatabasefromLibrary.Visibility = Visibility.Visible;
                mnuRemoveFromLibrary.Visibility = Visibility.Visible;
                mnuRemoveMissingFilesfromLibrary.Visibility = Visibility.Visible;
                mnuSortNode.Visibility = Visibility.Visible;
                mnuSortNode.Header = " Sort Collection";
            }
            if (imgFolder.Visibility == Visibility.Visible)
            {
                mnuCreateNewFolder.Visibility = Visibility.Visible;
                mnuRemoveFromLibrary.Visibility = Visibility.Visible;
                mnuSortNode.Visibility = Visibility.Visible;
                mnuSortNode.Header = " Sort Folder";
                mnuMakeRootCollection.Visibility = Visibility.Visible;
            }
            if (isSoundFile)
            {
                mnuRemoveFromLibrary.Visibility = Visibility.Visible;
                mnuShowInExplorer.Visibility = Visibility.Visible;
                mnuShowLibraryFolderContents.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Exports the collection into a folder named after it under the transfer path. If the
        /// folder exists, the user may delete it first. Deleting it, or finding no folder, makes
        /// every file count as new; otherwise files exported before are added only when absent. A
        /// second question chooses between routing files through the transfer options, queued for
        /// CopyFile, and a plain copy. A .lib file describing the exported tree is then written
        /// into the folder.
        /// </summary>
        private void imgExport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string newTransferPath = WindowMain.settings.strTransferPath;
            if (WindowMain.ShowQuestion("Export Collection '" + label.Content?.ToString() + "' to Transfer Path?", $"Files marked as 'Untransfered' will go to the below folder.\r\n\r\nDestination:\r\n" + newTransferPath + "\\" + label.Content?.ToString()) == TaskDialogResult.Yes)
            {
                bool allObjectsAreNew = false;
                try
                {
                    if (Directory.Exists(newTransferPath))
                    {
                        WindowMain.isLibUpdated = true;
                        if (Directory.Exists(newTransferPath + "\\" + Convert.ToString(label.Content)))
                        {
                            if (WindowMain.ShowQuestion("This Export Folder already Exists!!\r\nDo you want to clean it's contents first?\r\n", "Pressing 'NO' will just add to the directory") == TaskDialogResult.Yes)
                            {
                                // Deleting recursively removes everything previously exported to
                                // this folder.
                                Directory.Delete(newTransferPath + "\\" + Convert.ToString(label.Content), true);
                                allObjectsAreNew = true;
                            }
                        }
                        else
                        {
                            allObjectsAreNew = true;
                        }
                        // LibExportName and LibExportCount are reset for every export and filled
                        // in only when files are queued for CopyFile.
                        listToTransfer = new List<SelectedRow>();
                        WindowMain.self.LibExportName = "";
                        WindowMain.self.LibExportCount = 0;

                        bool isTransferOptionsCopy = false;
                        if (WindowMain.ShowQuestion("\r\nExport files through Transfer Options and Plugins's also?", "Pressing 'NO' will just do a straight copy without SRC and Processing.  Also, all HTTP files will be Referenced if you choose the 'NO' option.") == TaskDialogResult.Yes)
                        {
                            isTransferOptionsCopy = true;
                        }

                        Directory.CreateDirectory(newTransferPath + "\\" + Convert.ToString(label.Content));
                        // BuildFolders creates the subfolders and either fills listToTransfer or
                        // copies files at once, depending on isTransferOptionsCopy.
                        BuildFolders(newTransferPath + "\\" + Convert.ToString(label.Content), this, allObjectsAreNew, isTransferOptionsCopy);

                        if (listToTransfer.Count > 0 & isTransferOptionsCopy)
                        {
                            WindowMain.self.LibExportCount = listToTransfer.Count;
                            WindowMain.self.LibExportName = Convert.ToString(label.Content);
                            WindowMain.self.CopyFile(listToTransfer);
                        }

                        // The .lib file is named after the collection, e.g. Drums.lib inside the
                        // Drums export folder. It is built with the transfer path, so local sound
                        // paths are rewritten to their place in the export.
                        File.WriteAllText(newTransferPath + "\\" + Convert.ToString(label.Content) + "\\" + Convert.ToString(label.Content) + ".lib", CreateXMLForNode(this, newTransferPath));
                        Exported = true;
                        // m_bExportCanceled is consumed here. Constraints are applied only when no
                        // cancel was recorded, and a recorded cancel is reset for the next export.
                        if (!WindowMain.self.m_bExportCanceled)
                        {
                            WindowMain.self.applyConstraintsToLibs(this);
                        }
                        else
                        {
                            WindowMain.self.m_bExportCanceled = false;
                        }
                        WindowMain.self.SaveLibFile(false);
                        // Only a plain copy is finished at this point, so only then is completion
                        // reported and Explorer opened on the folder.
                        if (!isTransferOptionsCopy)
                        {
                            WindowMain.ShowMessage(LogEventType.Information, "", "Export Complete!!", null);
                            System.Diagnostics.Process.Start("explorer.exe", string.Format("/select, \"{0}\"", newTransferPath + "\\" + Convert.ToString(label.Content)));
                        }
                    }
                    else
                    {
                        WindowMain.ShowError("\r\nTransfer Path does NOT exist!!", "Select a vaild path on info bar below...");
                    }
                }
                catch (Exception err)
                {
                    WindowMain.ShowError("ExportLib", err.Message);
                }
            }
        }

        /// <summary>
        /// Mirrors treeNode's folders under transferPath and handles each sound file according to
        /// the export mode. If isAllNew is set or the file was not yet exported, it is queued as a
        /// SelectedRow when isTransferOptions is set. Otherwise it is copied directly if the source
        /// exists and no file with the entry's label is at the destination. A file exported before
        /// is sent again only when its CreateName file is absent from transferPath. Every visited
        /// child is marked Exported, and an exception stops the current level after showing an
        /// error.
        /// </summary>
        private void BuildFolders(string transferPath, LibraryTreeItem treeNode, bool isAllNew, bool isTransferOptions)
        {
            try
            {
                foreach (LibraryTreeItem currUser in treeNode.Items)
                {
                    string newTransferPath = transferPath;
                    if (currUser.isSoundFile)
                    {
                        // The path is decrypted once and used both for the existence checks and
                        // for the queued row.
                        string sPath = Encryption.Decrypt(currUser.path);
                        if (isAllNew)
                        {
                            if (isTransferOptions)
                            {
                                SelectedRow sr = new SelectedRow();
                                if (sPath.StartsWith("http"))
                                {
                                    // A URL entry takes its name and folder from the URL; a local
                                    // file takes them from FileInfo. Both folders then pass
                                    // through substPath.
                                    sr.sSourceFilename = Utils.getFileNameFromHttpPath(sPath);
                                    sr.sFolder = WindowMain.self.substPath(Utils.getDirectoryFromHttpPath(sPath));
                                }
                                else
                                {
                                    FileInfo fi = new FileInfo(sPath);
                                    sr.sSourceFilename = fi.Name;
                                    sr.sFolder = WindowMain.self.substPath(fi.Directory.ToString());
                                }
                                // The description is the file name without extension, e.g. "kick"
                                // for "kick.wav".
                                sr.sDescription = Path.GetFileNameWithoutExtension(sr.sSourceFilename);
                                sr.sTransferpath = transferPath;
                                listToTransfer.Add(sr);
                            }
                            else
                            {
                                if (File.Exists(sPath))
                                {
                                    if (!File.Exists(transferPath + "\\" + Convert.ToString(currUser.label.Content)))
                                    {
                                        // Copies never overwrite: the destination name is the
                                        // entry's label, and an existing file with that name is
                                        // left as it is.
                                        File.Copy(sPath, transferPath + "\\" + Convert.ToString(currUser.label.Content), false);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!currUser.Exported)
                            {
                                if (isTransferOptions)
                                {
                                    SelectedRow sr = new SelectedRow();
                                    if (sPath.StartsWith("http"))
                                    {
                                        sr.sSourceFilename = Utils.getFileNameFromHttpPath(sPath);
                                        sr.sFolder = WindowMain.self.substPath(Utils.getDirectoryFromHttpPath(sPath));
                                    }
                                    else
                                    {
                                        FileInfo fi = new FileInfo(sPath);
                                        sr.sSourceFilename = fi.Name;
                                        sr.sFolder = WindowMain.self.substPath(fi.Directory.ToString());
                                    }
                                    sr.sDescription = Path.GetFileNameWithoutExtension(sr.sSourceFilename);
                                    sr.sTransferpath = transferPath;
                                    listToTransfer.Add(sr);
                                }
                                else
                                {
                                    if (File.Exists(sPath))
                                    {
                                        if (!File.Exists(transferPath + "\\" + Convert.ToString(currUser.label.Content)))
                                        {
                                            File.Copy(sPath, transferPath + "\\" + Convert.ToString(currUser.label.Content), false);
                                        }
                                    }
                                }
                            }
                            else //transfer was already done in the past, so let's pull up the SRC file and make sure it doesn't exist in that folder then either send it to SRC or copy it...
                            {
                                SelectedRow sr = new SelectedRow();
                                string localnameWithoutExtension;
                                string localtransferFilename;
                                if (sPath.StartsWith("http"))
                                {
                                    sr.sSourceFilename = Utils.getFileNameFromHttpPath(sPath);
                                    sr.sFolder = WindowMain.self.substPath(Utils.getDirectoryFromHttpPath(sPath));
                                }
                                else
                                {
                                    FileInfo fi = new FileInfo(sPath);
                                    sr.sSourceFilename = fi.Name;
                                    sr.sFolder = WindowMain.self.substPath(fi.Directory.ToString());
                                }
                                string nameWithExtension = Utils.getFileNameFromHttpPath(sPath);
                                {
                                    // The name returned by CreateName, joined to transferPath,
                                    // decides whether this previously exported file is sent again:
                                    // it is skipped when that file already exists.
                                    localnameWithoutExtension = sr.CreateName(-1, -1, transferPath.Length);
                                    localtransferFilename = $@"{transferPath}\{localnameWithoutExtension}";
                                    if (!File.Exists(localtransferFilename))
                                    {
                                        if (isTransferOptions)
                                        {
                                            sr.sDescription = Path.GetFileNameWithoutExtension(sr.sSourceFilename);
                                            sr.sTransferpath = transferPath;
                                            listToTransfer.Add(sr);
                                        }
                                        else
                                        {
                                            if (File.Exists(sPath))
                                            {
                                                if (!File.Exists(transferPath + "\\" + Convert.ToString(currUser.label.Content)))
                                                {
                                                    File.Copy(sPath, transferPath + "\\" + Convert.ToString(currUser.label.Content), false);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Folders become subdirectories named after their labels, and the
                        // recursion continues inside them.
                        newTransferPath = transferPath + "\\" + Convert.ToString(currUser.label.Content);
                        Directory.CreateDirectory(newTransferPath);
                    }

                    if (!currUser.isSoundFile)
                    {
                        BuildFolders(newTransferPath, currUser, isAllNew, isTransferOptions);
                    }
                    currUser.Exported = true;
                }
            }
            catch (Exception e)
            {
                WindowMain.ShowError("BuildFolders", e.Message);
            }
        }

        private void TreeViewItem_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void TreeViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Recursively clears isAllowed when this node is a child of treeNode or of any folder
        /// below it. A return ends only its own level of recursion, but once cleared the flag stays
        /// false.
        /// </summary>
        private void CheckParent(ref bool isAllowed, LibraryTreeItem treeNode)
        {
            try
            {
                // A hit among the direct children ends this level at once.
                if (treeNode.Items.Contains(this))
                {
                    isAllowed = false;
                    return;
                }
                foreach (LibraryTreeItem currUser in treeNode.Items)
                {
                    if (!currUser.isSoundFile && currUser.Items.Contains(this))
                    {
                        isAllowed = false;
                        return;
                    }
                    if (!currUser.isSoundFile)
                    {
                        CheckParent(ref isAllowed, currUser);
                    }
                }
            }
            catch (Exception e)
            {
                WindowMain.ShowError("CheckParent", e.Message);
            }
        }

        private void imgLibrary_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Shows every sound file under this node in the main window's result grid. Names and
        /// folders are collected into quoted lists and passed to FillResults through two settings
        /// fields. The finally block empties those fields again, so they hold the lists only during
        /// that call. A node with no sound files clears the grid and the details instead.
        /// </summary>
        public void showFiles()
        {
            bool isFound = false;
            try
            {
                if (HasItems)
                {
                    string filelist = "", folderlist = "";

                    getListOfSoundFiles(ref filelist, ref folderlist, this);
                    // Both lists must be non-empty; a subtree with no sound files falls through to
                    // the clearing branch.
                    if (filelist.Length > 0 && folderlist.Length > 0)
                    {
                        // Substring(1) drops the leading comma, so ",'a.wav','b.wav'" becomes
                        // "'a.wav','b.wav'".
                        WindowMain.settings.fileNamesToShow_LIB = filelist.Substring(1);
                        WindowMain.settings.foldersToShow_LIB = folderlist.Substring(1);
                        WindowMain.self.FillResults(false);
                        isFound = true;
                    }
                }
                if (!isFound)
                {
                    WindowMain.self._SoundDataTable.Rows.Clear();
                    WindowMain.self.lblWaveForm.Content = "Displaying 0 of 0 records found";
                    WindowMain.self.ClearDetails();
                }
                return;
            }
            catch (Exception e)
            {
                WindowMain.ShowError("showFiles:", e.ToString());
                isFound = false;
                return;
            }
            finally
            {
                WindowMain.settings.fileNamesToShow_LIB = "";
                WindowMain.settings.foldersToShow_LIB = "";
            }
        }

        /// <summary>
        /// Walks the subtree depth first. Each distinct file name and each distinct encoded folder
        /// is appended as a quoted item after a comma, with apostrophes doubled inside the quotes,
        /// so "it's.wav" is added as ",'it''s.wav'". Folders in the tree are only descended into
        /// and are not listed themselves.
        /// </summary>
        private void getListOfSoundFiles(ref string filelist, ref string folderlist, LibraryTreeItem treeNode)
        {
            try
            {
                foreach (LibraryTreeItem currUser in treeNode.Items)
                {
                    if (currUser.isSoundFile)
                    {
                        // FileInfo splits the stored path into name and directory; reading those
                        // properties does not touch the disk.
                        FileInfo file = new FileInfo(currUser.path);
                        if (!filelist.Contains(",'" + file.Name.Replace("'", "''") + "'"))
                        {
                            filelist = filelist + ",'" + file.Name.Replace("'", "''") + "'";
                        }
                        string newFolder = WindowMain.EncodePath(file.DirectoryName).Replace("'", "''");
                        if (!folderlist.Contains(",'" + newFolder.Replace("'", "''") + "'"))
                        {
                            folderlist = folderlist + ",'" + newFolder + "'";
                        }
                    }
                    if (!currUser.isSoundFile)
                    {
                        getListOfSoundFiles(ref filelist, ref folderlist, currUser);
                    }
                }
            }
            catch (Exception e)
            {
                WindowMain.ShowError("getListOfSoundFiles", e.Message);
            }
        }

        private void imgFolder_Click(object sender, RoutedEventArgs e)
        {
            if (IsExpanded)
            {
                IsExpanded = false;
            }
            else
            {
                IsExpanded = true;
            }
        }

        /// <summary>
        /// Clears the pending drag item before toggling, so a click on the icon does not start a
        /// move; the event is marked handled.
        /// </summary>
        private void img_MouseLeftButtonup(object sender, MouseButtonEventArgs e)
        {
            WindowMain.self.currentDraggingItem = null;
            if (IsExpanded)
            {
                IsExpanded = false;
            }
            else
            {
                IsExpanded = true;
            }
            e.Handled = true;
        }

        /// <summary>
        /// After confirmation, this collection's file and folder lists are passed to
        /// createDbFromLib the same way showFiles passes them to FillResults, and they are cleared
        /// in finally. With no sound files the lists stay empty for that call. Exceptions end the
        /// command silently.
        /// </summary>
        private void mnuCreateDatabasefromLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (WindowMain.ShowQuestion("\r\nConvert the library '" + label.Content?.ToString() + "' to a Database ?", "It will automatically load this new database when complete...") == TaskDialogResult.Yes)
            {
                try
                {
                    if (this.HasItems)
                    {
                        string filelist = "", folderlist = "";
                        getListOfSoundFiles(ref filelist, ref folderlist, this);

                        if (filelist.Length > 0 && folderlist.Length > 0)
                        {
                            WindowMain.settings.fileNamesToShow_LIB = filelist.Substring(1);
                            WindowMain.settings.foldersToShow_LIB = folderlist.Substring(1);
                        }
                    }
                    WindowMain.self.createDbFromLib(label.Content.ToString());
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    WindowMain.settings.fileNamesToShow_LIB = "";
                    WindowMain.settings.foldersToShow_LIB = "";
                }
            }
        }

        /// <summary>
        /// Drops sound file entries whose local file is gone from anywhere under this node, then
        /// reports completion with a beep. URL entries are left in place.
        /// </summary>
        private void mnuRemoveMissingFilesfromLibrary_Click(object sender, RoutedEventArgs e)
        {
            listItemsToRemove = new List<ItemsToRemove>();
            RemoveFilesWhichNotExist(this);
            WindowMain.isLibUpdated = true;
            WindowMain.self.SetMark("CleanUp Completed!");
            SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Walks treeNode's children by index, recursing into every non-sound item. A parent whose
        /// last child is removed is dimmed.
        /// </summary>
        private void RemoveFilesWhichNotExist(LibraryTreeItem treeNode)
        {
            try
            {
                int count = treeNode.Items.Count;
                string pathnw = "";
                for (int i = 0; i < count; i++)
                {
                    LibraryTreeItem currUser = (LibraryTreeItem)treeNode.Items[i];
                    pathnw = Encryption.Decrypt(currUser.path);
                    if (currUser.isSoundFile)
                    {
                        // Any decrypted path containing "http" is treated as remote and is not
                        // checked on disk.
                        if (!pathnw.Contains("http"))
                        {
                            if (!File.Exists(pathnw))
                            {
                                if (treeNode.Items.Count == 1)
                                {
                                    treeNode.Opacity = 0.5;
                                }
                                treeNode.Items.Remove(currUser);
                                // Removing an item shifts the next one into index i, so both count
                                // and i step back to visit it.
                                count--;
                                i--;
                            }
                        }
                    }
                    else
                    {
                        RemoveFilesWhichNotExist(currUser);
                    }
                }
            }
            catch (Exception e)
            {
                WindowMain.ShowError("RemoveFilesWhichNotExist", e.Message);
            }
        }

        private void mnuShowLibraryFolderContents_Click(object sender, RoutedEventArgs e)
        {
            showFiles();
        }

        private void mnuSortNode_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self.SortTreeViewItem(this);
            WindowMain.isLibUpdated = true;
        }

        /// <summary>
        /// Removes this node from its parent. A collection asks for confirmation first; folders and
        /// sound files are removed without asking. Only the tree item is removed.
        /// </summary>
        private void btnTreeDelete_Click(object sender, RoutedEventArgs e)
        {
            bool b_confirmDelete = true;
            if (imgCollection.Visibility == Visibility.Visible)
            {
                if (WindowMain.ShowQuestion("\r\nAre you sure you want to Remove the Collection named '" + label.Content?.ToString() + "' ?", "No Files will be harmed in the process...") == TaskDialogResult.Yes)
                {
                    b_confirmDelete = true;
                }
                else
                {
                    b_confirmDelete = false;
                }
            }
            if (b_confirmDelete)
            {
                // The parent is dimmed when this was its only child.
                if (((TreeViewItem)Parent).Items.Count == 1)
                {
                    ((TreeViewItem)Parent).Opacity = 0.5;
                }
                ((TreeViewItem)Parent).Items.Remove(this);
                WindowMain.isLibUpdated = true;
            }
        }

        /// <summary>
        /// Opens the context menu from the settings button and runs the opening handler directly so
        /// the right entries are shown. The handler reads neither argument, so nulls are passed.
        /// </summary>
        private void btnTreeSettings_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu.IsOpen = true;
            TreeViewItem_ContextMenuOpening(null, null);
        }

        /// <summary>
        /// Saves this collection to a .lib file chosen by the user. Paths are written as they are
        /// in the library, not rewritten as for an export.
        /// </summary>
        private void mnuSaveLibFile_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            // The dialog starts in the user's Documents folder and offers only .lib files.
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Filter = "Collection File (*.lib)|*.lib";
            dlg.FilterIndex = 1;
            dlg.DefaultExt = ".lib";
            if (dlg.ShowDialog() == true)
            {
                File.WriteAllText(dlg.FileName, CreateXMLForNode(this));
                WindowMain.ShowMessage(LogEventType.Information, "", "Collection file saved.", null);
            }
        }

        /// <summary>
        /// Reindents an XML string by writing it through an indenting XmlTextWriter into a memory
        /// stream and reading it back as text. Returns an empty string when the input does not
        /// parse, so a caller that writes the result gets an empty file.
        /// </summary>
        public string PrintXML(string XML)
        {
            string result = "";

            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, System.Text.Encoding.Unicode);
            XmlDocument document = new XmlDocument();

            try
            {
                // Load the XmlDocument with the XML.
                document.LoadXml(XML);

                writer.Formatting = Formatting.Indented;

                // Write the XML into a formatting XmlTextWriter
                document.WriteContentTo(writer);
                writer.Flush();
                mStream.Flush();

                // Have to rewind the MemoryStream in order to read
                // its contents.
                mStream.Position = 0;

                // Read MemoryStream contents into a StreamReader.
                StreamReader sReader = new StreamReader(mStream);
                string formattedXML = sReader.ReadToEnd();
                result = formattedXML;
            }
            catch (XmlException)
            {
            }

            mStream.Close();
            writer.Close();

            return result;
        }

        /// <summary>
        /// Wraps the XML of startNode in a Libs root and pretty-prints it. Passing a transferPath
        /// switches BuildXML into export form.
        /// </summary>
        public string CreateXMLForNode(TreeViewItem startNode, string transferPath = "")
        {
            string XML = "<Libs>";
            BuildXML(ref XML, startNode, transferPath);
            return PrintXML(XML + "</Libs>");
        }

        /// <summary>
        /// Appends startNode's subtree to XML. A sound file becomes an sfile element carrying its
        /// Exported flag and its path. A folder or collection becomes an element named after its
        /// encoded label, with IsExpanded and Exported attributes, around its children. A
        /// placeholder child contributes its parent's innerXML, so content never expanded is kept.
        /// Any other node, the root tree here, is iterated over its top-level items.
        /// </summary>
        private void BuildXML(ref string XML, TreeViewItem treeNode, string transferPath)
        {
            try
            {
                if (treeNode is LibraryTreeItem)
                {
                    LibraryTreeItem treeNodetemp = (LibraryTreeItem)treeNode;
                    if (treeNodetemp.isSoundFile)
                    {
                        string sPath = Encryption.Decrypt(treeNodetemp.path);
                        string cloudurl = WindowMain.self.GetCloudPacksUrl();
                        // In export form a local file becomes transferPath plus its file name. A
                        // kick.wav in folder Kicks of collection Drums, exported to D:\T, is
                        // written as D:\T\Drums\Kicks\kick.wav. A URL is kept, encrypted, only
                        // when it starts with the cloud packs URL; other URLs are left out.
                        if (transferPath.Length > 0)
                        {
                            if (!sPath.StartsWith("http"))
                            {
                                FileInfo file = new FileInfo(sPath);
                                XML = XML + "<sfile Exported=\"" + treeNodetemp.Exported + "\">" + WindowMain.encodeForXML(transferPath + "\\" + file.Name) + "</sfile>";
                            }
                            else
                            {
                                if (sPath.StartsWith(cloudurl))
                                {
                                    XML = XML + "<sfile Exported=\"" + treeNodetemp.Exported + "\">" + Encryption.EncryptWithEncryptedString(sPath) + "</sfile>";
                                }
                            }
                        }
                        else
                        {
                            // Outside an export, paths under the cloud packs URL are saved
                            // encrypted and all others as plain decrypted paths, and both are
                            // XML-encoded.
                            if (!sPath.StartsWith(cloudurl))
                            {
                                XML = XML + "<sfile Exported=\"" + treeNodetemp.Exported + "\">" + WindowMain.encodeForXML(sPath) + "</sfile>";
                            }
                            else
                            {
                                XML = XML + "<sfile Exported=\"" + treeNodetemp.Exported + "\">" + WindowMain.encodeForXML(Encryption.EncryptWithEncryptedString(sPath)) + "</sfile>";
                            }
                        }
                    }
                    else
                    {
                        // A placeholder reached directly, rather than as a child, contributes its
                        // own innerXML.
                        if (!IsDummyItem(treeNodetemp))
                        {
                            XML = XML + "<" + WindowMain.encodeForXML(treeNodetemp.label.Content.ToString())
                                + " IsExpanded=\"" + treeNodetemp.IsExpanded + "\" Exported=\"" + treeNodetemp.Exported + "\">";
                            if (transferPath.Length > 0)
                            {
                                // transferPath is a parameter, so extending it here affects only
                                // this folder's children and not its siblings.
                                transferPath = transferPath + "\\" + treeNodetemp.label.Content?.ToString();
                            }
                            foreach (LibraryTreeItem item in treeNodetemp.Items)
                            {
                                if (!IsDummyItem(item))
                                {
                                    BuildXML(ref XML, item, transferPath);
                                }
                                else
                                {
                                    XML = XML + treeNodetemp.innerXML;
                                }
                            }
                            XML = XML + "</" + WindowMain.encodeForXML(treeNodetemp.label.Content.ToString()) + ">";
                        }
                        else
                        {
                            XML = XML + treeNodetemp.innerXML;
                        }
                    }
                }
                else
                {
                    // The root is handled only when its first item is a LibraryTreeItem.
                    if (treeNode.Items.Count > 0 && treeNode.Items[0] is LibraryTreeItem)
                    {
                        foreach (LibraryTreeItem item in treeNode.Items)
                        {
                            // Loaded collections are written from their tree items; unloaded ones
                            // are copied from the file on disk.
                            if (item.isContentLoaded)
                            {
                                BuildXML(ref XML, item, transferPath);
                            }
                            else
                            {
                                // An unloaded collection is looked up by its encoded label as a
                                // direct child of Libs in libraryDefault.lib. If the file or
                                // element is missing, or reading fails, the collection is left out
                                // of the output.
                                string libPath = $"{WindowMain.self.GetMyDocPath()}\\libraryDefault.lib";

                                try
                                {
                                    if (File.Exists(libPath))
                                    {
                                        XmlDocument doc = new XmlDocument();
                                        doc.Load(libPath);
                                        XmlNode node = doc.SelectSingleNode("Libs" + "/" + WindowMain.encodeForXML(item.label.Content.ToString()));
                                        if (node == null)
                                            continue;

                                        XML = XML + node.OuterXml;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                WindowMain.ShowError("BuildXML", e.Message);
            }
        }

        /// <summary>
        /// Each child element of the file's Libs root becomes a new top-level collection. Its name
        /// is made unique among the existing collections before decoding, and WindowMain.BuildNodes
        /// builds its children. A file without a Libs root imports nothing. Errors are logged
        /// rather than shown, and finally closes the wait window in every case.
        /// </summary>
        public void mnuImportLibFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Collection files (*.lib)|*.lib";
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.Title = "Select a Collection File to Import...";

            if (ofd.ShowDialog() == true)
            {
                WindowPleaseWait ms = new WindowPleaseWait();
                try
                {
                    ms.txtProgress.Text = "Importing Collection...";
                    if (!ms.IsVisible)
                    {
                        ms.Show();
                    }
                    XmlDocument document = new XmlDocument();
                    // Load reads the whole chosen file; a parse error goes to the catch block and
                    // is logged.
                    document.Load(ofd.FileName);
                    XmlNode Node = document.SelectSingleNode("Libs");
                    if (Node == null)
                        return;
                    foreach (XmlNode node2 in Node.ChildNodes)
                    {
                        LibraryTreeItem item = new LibraryTreeItem();
                        // The uniqueness check runs on the encoded element name, and only the
                        // result is decoded for display.
                        item.label.Content = WindowMain.decodeForXML(getNewName(node2.Name, WindowMain.self.treeCollections, null));
                        item.imgFolder.Visibility = Visibility.Collapsed;
                        // The element's inner XML is kept on the new collection as well as being
                        // built into items.
                        item.innerXML = node2.InnerXml;
                        item.isContentLoaded = true;
                        WindowMain.self.treeCollections.Items.Add(item);
                        WindowMain.self.BuildNodes(item, node2);
                    }
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                    WindowMain.isLibUpdated = true;
                    ms.Close();
                    WindowMain.ShowMessage(LogEventType.Information, "", "Collection file Imported Succesfully!!", null);
                }
                catch (Exception err)
                {
                    Utils.LogWrite(LogEventType.Error, "mnuImportLibFile: " + err.Message);
                }
                finally
                {
                    ms.Close();
                }
            }
        }

        /// <summary>
        /// Returns name, or a suffixed variant from createNewName, that no child of Parentnode
        /// already uses, ignoring case. Each change restarts the scan, and the loop ends after a
        /// pass with no change. With "newFolder" and "newFolder-1" present, "newFolder" becomes
        /// "newFolder-1" and then "newFolder-2".
        /// </summary>
        public string getNewName(string name, TreeViewItem Parentnode, LibraryTreeItem item)
        {
            string newName = name;
            string oldName = "";
            while (newName != oldName)
            {
                oldName = newName;
                foreach (LibraryTreeItem currItem in Parentnode.Items)
                {
                    // The comparisons call ToString on each label's content, so every child must
                    // have label content set.
                    if (item == null || !currItem.label.Content.ToString().ToLower().Equals(item.label.Content.ToString().ToLower()))
                        if (currItem.label.Content.ToString().ToLower().Equals(newName.ToLower()))
                        {
                            newName = createNewName(newName);
                            break;
                        }
                }
            }
            return newName;
        }

        /// <summary>
        /// Lets the user pick a folder and adds it under this node as a folder tree, with or
        /// without its sound files. The library is flagged as changed and this node expanded even
        /// when the import adds nothing.
        /// </summary>
        private void mnuImportFolderStructure_Click(object sender, RoutedEventArgs e)
        {
            bool withFiles = false;
            var openFile = new VistaFolderBrowserDialog();
            openFile.Description = "Choose a folder to Import Structure";
            if (openFile.ShowDialog() == true)
            {
                if (WindowMain.ShowQuestion("\r\nImport Folders with Audio Files also??", "Press 'NO' to Import the Blank Folder Structure only...") == TaskDialogResult.Yes)
                {
                    withFiles = true;
                }
                WindowPleaseWait ms = new WindowPleaseWait();
                try
                {
                    ms.txtProgress.Text = "Importing Folders...";
                    if (!ms.IsVisible)
                    {
                        ms.Show();
                    }
                    if (ImportFolderStructure(openFile.SelectedPath, withFiles))
                    {
                        ms.Close();
                        WindowMain.ShowMessage(LogEventType.Information, "", "Folder Structure Imported!!", null);
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    ms.Close();
                }
                WindowMain.isLibUpdated = true;
                IsExpanded = true;
            }

        }
        /// <summary>
        /// Adds rootFolder as a child folder of this node and fills it from disk. Folders named
        /// _bh3cache, _bhcache, _wfcache or fade files, in any case, are skipped. A name that
        /// cleans to nothing adds nothing. Both of these cases return false.
        /// </summary>
        public bool ImportFolderStructure(string rootFolder, bool withFiles)
        {
            bool isCompleted = false;
            DirectoryInfo diTemp = new DirectoryInfo(rootFolder);
            string subname = diTemp.Name;
            if (subname.ToLower().Equals("_bh3cache") || subname.ToLower().Equals("_bhcache") || subname.ToLower().Equals("_wfcache") || subname.ToLower().Equals("fade files"))
            {
                return isCompleted;
            }
            if (!IsValidXmlString(subname))
            {
                subname = CleanInput(subname);
            }
            if (subname.Length > 0)
            {
                // Hiding the collection icon leaves the folder icon showing, which marks the new
                // item as a folder.
                LibraryTreeItem subfolder = new LibraryTreeItem();
                subfolder.label.Content = subname;
                subfolder.imgCollection.Visibility = Visibility.Collapsed;
                subfolder.innerXML = "";
                subfolder.AllowDrop = true;
                Items.Add(subfolder);

                BuildNodes(subfolder, diTemp, withFiles); isCompleted = true;
            }
            return isCompleted;
        }

        /// <summary>
        /// Adds a "Loading..." placeholder child to node, with o in its Tag; the placeholder gives
        /// the node an expander before its real children exist. TreeViewItem_Expanded replaces it:
        /// a DirectoryInfo Tag is read from disk, and any other Tag means the children come from
        /// node.innerXML.
        /// </summary>
        public void CreateChildNode(LibraryTreeItem node, object o)
        {
            LibraryTreeItem subNode = new LibraryTreeItem();
            subNode.label.Content = "Loading...";
            subNode.imgCollection.Visibility = Visibility.Collapsed;
            subNode.imgFolder.Visibility = Visibility.Collapsed;
            subNode.labelClickToLoad.Visibility = Visibility.Collapsed;
            subNode.isContentLoaded = true;
            subNode.isSoundFile = false;
            subNode.isLibFilebig = false;
            subNode.IsExpanded = false;
            subNode.Tag = o;
            node.Items.Add(subNode);
        }

        /// <summary>
        /// Fills treeNode from a directory. When withFiles is set, its sound files come first. Each
        /// subfolder then follows recursively, skipping the cache folder names also skipped by
        /// ImportFolderStructure and names that clean to nothing. A file search that fails returns
        /// before the subfolder loop, so no subfolders are added then. Exceptions while listing
        /// files are ignored.
        /// </summary>
        private void BuildNodes(LibraryTreeItem treeNode, DirectoryInfo rootDirInfo, bool withFiles)
        {
            if (withFiles)
            {
                using (FindFiles FF = new FindFiles(false))
                {
                    try
                    {
                        if (!FF.Search(rootDirInfo.FullName, "*.*"))
                            return;
                        foreach (var file in FF.Files)
                        {
                            // The extension is lowercased and keeps its dot, so a soundExtensions
                            // entry matches only in that form, e.g. ".wav".
                            string ext = Path.GetExtension(file).ToLower();
                            foreach (string extension in WindowMain.soundExtensions)
                            {
                                if (extension.CompareTo(ext) == 0)
                                {
                                    LibraryTreeItem childItem = new LibraryTreeItem();
                                    childItem.imgCollection.Visibility = Visibility.Collapsed;
                                    childItem.imgFolder.Visibility = Visibility.Collapsed;
                                    childItem.btnTreeAdd.Visibility = Visibility.Collapsed;
                                    FileInfo fl = new FileInfo(file);
                                    childItem.label.Content = fl.Name;
                                    childItem.isSoundFile = true;
                                    childItem.path = file;
                                    childItem.AllowDrop = true;
                                    treeNode.Items.Add(childItem);
                                    // The break stops at the first matching extension, so each
                                    // file is added once.
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Now find all the subdirectories under this directory.
            foreach (DirectoryInfo subDirInfo in rootDirInfo.GetDirectories())
            {
                string subname = subDirInfo.Name;
                if (!subname.ToLower().Equals("_bh3cache") && !subname.ToLower().Equals("_bhcache") && !subname.ToLower().Equals("_wfcache") && !subname.ToLower().Equals("fade files"))
                {
                    if (!IsValidXmlString(subname))
                    {
                        subname = CleanInput(subname);
                    }
                    if (subname.Length > 0)
                    {
                        LibraryTreeItem subfolder = new LibraryTreeItem();
                        subfolder.label.Content = subname;
                        subfolder.imgCollection.Visibility = Visibility.Collapsed;
                        subfolder.innerXML = "";
                        subfolder.AllowDrop = true;
                        treeNode.Items.Add(subfolder);

                        BuildNodes(subfolder, subDirInfo, withFiles);
                    }
                }
            }
        }

        /// <summary>
        /// Opens Explorer with the file selected. path is passed as stored, and nothing happens
        /// when File.Exists does not find it.
        /// </summary>
        private void mnuShowInExplorer_Click(object sender, RoutedEventArgs e)
        {
            if (isSoundFile)
            {
                if (File.Exists(path))
                {
                    System.Diagnostics.Process.Start("explorer.exe", string.Format("/select, \"{0}\"", path));
                }
            }
        }

        private void mnuExportLibrary_Click(object sender, RoutedEventArgs e)
        {
            imgExport_MouseUp(null, null);
        }

        private void mnuRemoveFromLibrary_Click(object sender, RoutedEventArgs e)
        {
            btnTreeDelete_Click(null, null);
        }

        private void mnuCreateNewFolder_Click(object sender, RoutedEventArgs e)
        {
            btnTreeAdd_Click(null, null);
        }

        private void mnuMarkUnTransfered_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.isLibUpdated = true;
            unMarkNode(this);
        }

        /// <summary>
        /// Clears Exported and restores full opacity on this node and everything under it, so the
        /// next export treats them as not yet exported.
        /// </summary>
        public void unMarkNode(LibraryTreeItem treeNode)
        {
            try
            {
                treeNode.Exported = false;
                treeNode.Opacity = 1.0;
                foreach (LibraryTreeItem currUser in treeNode.Items)
                {
                    unMarkNode(currUser);
                }
            }
            catch (Exception e)
            {
                WindowMain.ShowError("applyConstraintsToLibs", e.Message);
            }
        }

        /// <summary>
        /// Expands this node so the new folder shows at once, then adds "newFolder", or a suffixed
        /// variant, in rename mode and undims this node.
        /// </summary>
        private void btnTreeAdd_Click(object sender, RoutedEventArgs e)
        {
            IsExpanded = true;
            addNewNode("newFolder", false);
            Opacity = 1.0;
        }

        /// <summary>
        /// Turns a folder into a top-level collection, unless a top-level item already has exactly
        /// the same name (this comparison is case-sensitive). Only a node whose parent is a
        /// LibraryTreeItem is moved.
        /// </summary>
        private void mnuMakeRootCollection_Click(object sender, RoutedEventArgs e)
        {
            foreach (LibraryTreeItem item in WindowMain.self.treeCollections.Items)
            {
                if (item.label.Content.ToString() == label.Content.ToString())
                {
                    WindowMain.ShowMessage(LogEventType.Information, "\r\nAn item with same name exists.", "", "");
                    return;
                }
            }
            LibraryTreeItem treeitemArr;
            if ((treeitemArr = Parent as LibraryTreeItem) != null)
            {
                treeitemArr.Items.Remove(this);

                // Swapping the icons is what makes it a collection for the other handlers, which
                // test icon visibility.
                imgFolder.Visibility = Visibility.Collapsed;
                imgCollection.Visibility = Visibility.Visible;
                isCollection = true;
                isFolder = false;
                isSoundFile = false;
                WindowMain.self.treeCollections.Items.Add(this);
            }
        }
    }
}
