using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.IO;
using ElveZo.Chunks;
using System.Data.SQLite;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMetaDataViewer.xaml
    /// </summary>
    public partial class WindowMetaDataViewer : Window
    {
        public WindowMetaDataViewer()
        {
            InitializeComponent();  
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblMetaDataNotFound.Content = "";
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                Hide();
            }

            e.Handled = true;
        }

        private void treeMetaData_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.OriginalSource is TextBlock)
            {
                //Pause Playback of any media..
                WindowMain main = (WindowMain)this.Owner;
                main._SoundPlayer.Pause();
              
                // get the source of the drag - treeviewitem
                TreeViewItem tWD = treeMetaData.SelectedItem as TreeViewItem;
                if (tWD != null)
                {
                    //define the type of dragdropped data
                    string format = DataFormats.Text;
                    // set the data to be dragdropped, get it from the passed item
                    DataObject dragData = new DataObject(format, tWD.Header);
                    // dragdrop that data object
                    System.Windows.DragDrop.DoDragDrop(treeMetaData, dragData, DragDropEffects.Move);

                    // stop with the standard drag - drop events
                    e.Handled = true;
                }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }


        public void DisplayMetaChunks()
        {
            WindowMain main = (WindowMain)this.Owner;

            WindowMain.self.axmlStart = 0;
            WindowMain.self.axmlTime = 0;
            WindowMain.self.axmlDescription = "";

            if (grdMetadata.Visibility != Visibility.Visible)
                return;

            treeBext.Visibility = Visibility.Collapsed;
            treeNmix.Visibility = Visibility.Collapsed;
            treeNmen.Visibility = Visibility.Collapsed;
            treeSMED.Visibility = Visibility.Collapsed;
            treeSNDM.Visibility = Visibility.Collapsed;
            treeID3v1.Visibility = Visibility.Collapsed;
            treeID3v2.Visibility = Visibility.Collapsed;
            treeLIST.Visibility = Visibility.Collapsed;
            treeIXML.Visibility = Visibility.Collapsed;
            treeAXML.Visibility = Visibility.Collapsed;
            treeCUE.Visibility = Visibility.Collapsed;
            treeFMT.Visibility = Visibility.Collapsed;

            treeBext.Items.Clear();
            treeNmix.Items.Clear();
            treeNmen.Items.Clear();
            treeSMED.Items.Clear();
            treeSNDM.Items.Clear();
            treeID3v1.Items.Clear();
            treeID3v2.Items.Clear();
            treeLIST.Items.Clear();
            treeIXML.Items.Clear();
            treeAXML.Items.Clear();
            treeCUE.Items.Clear();
            treeFMT.Items.Clear();

            if (main.isSingleSelected())
            {
                lblMetaDataNotFound.Content = "No Chunks Found!!";
            }
            else
            {
                lblMetaDataNotFound.Content = "Multiple Records Selected";
            }

            lblMetaDataNotFound.Visibility = Visibility.Visible;

            SelectedRow fileinfo = main.GetFileInfo();


            if (main.isSingleSelected())
            {
                using (ChunkParser chunkParser = new Chunks.ChunkParser())
                {
                    if (File.Exists(fileinfo.sFullPath))
                    {
                        chunkParser.ReadAllTagsFromFile(fileinfo.sFullPath);
                    }
                }
            }
        }

        public void newChild_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        public void AddTagsInTree(String chunkName, String key, String value)
        {
            WindowMain main = (WindowMain)this.Owner;

            // Patch For Bext Chunk Coder History Trailing Garbage Chars.
            value = value.Replace("; Text Encoding: ISO88591", "").Trim();
            lblMetaDataNotFound.Visibility = Visibility.Hidden;
            if (value == "" || value == "0")
                return;

            TreeViewItem newChild = new TreeViewItem();
            newChild.Header = key + ": " + value;
            newChild.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB4CCE6")); 
            newChild.RequestBringIntoView += newChild_RequestBringIntoView;
        
            if (chunkName.Equals("bext"))
            {
                treeBext.Visibility = Visibility.Visible;
                treeBext.Items.Add(newChild);
            }
            else if (chunkName.Equals("nmix"))
            {
                treeNmix.Visibility = Visibility.Visible;
                treeNmix.Items.Add(newChild);
            }
            else if (chunkName.Equals("smed"))
            {
                treeSMED.Visibility = Visibility.Visible;
                newChild.Header = "(Soundminer v4 Encrypted!!)";
                newChild.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFAF7B5"));
                treeSMED.Items.Add(newChild);
            }
            else if (chunkName.Equals("sndm"))
            {
                treeSNDM.Visibility = Visibility.Visible;
                treeSNDM.Items.Add(newChild);
            }
            else if (chunkName.Equals("id32"))
            {
                treeID3v2.Visibility = Visibility.Visible;
                treeID3v2.Items.Add(newChild);
            }
            else if (chunkName.Equals("id3"))
            {
                treeID3v1.Visibility = Visibility.Visible;
                treeID3v1.Items.Add(newChild);
            }
            else if (chunkName.Equals("list"))
            {
                treeLIST.Visibility = Visibility.Visible;
                treeLIST.Items.Add(newChild);
            }
            else if (chunkName.Equals("ixml"))
            {
                // Cut off
                String cutDescription = newChild.Header.ToString().Replace(":", "");

                treeIXML.Visibility = Visibility.Visible;
                treeIXML.Items.Add(newChild);
            }
            else if (chunkName.Equals("axml"))
            {
                treeAXML.Visibility = Visibility.Visible;
                treeAXML.Items.Add(newChild);
            }
            else if (chunkName.Equals("nmen"))
            {
                treeNmen.Visibility = Visibility.Visible;
                newChild.Header = "(Netmix Encrypted!!)";
                newChild.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFAF7B5"));
                treeNmen.Items.Add(newChild);
            }
            else if (chunkName.Equals("cue"))
            {
                treeCUE.Visibility = Visibility.Visible;
                treeCUE.Items.Add(newChild);
            }
            if (chunkName.Equals("fmt"))
            {
                treeFMT.Visibility = Visibility.Visible;
                treeFMT.Items.Add(newChild);
            }
        }
    }
}
