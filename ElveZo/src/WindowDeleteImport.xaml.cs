using ElveZo;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowDeleteImport.xaml
    /// </summary>
    public partial class WindowDeleteImport : Window
    {
        List<String> folderpath = new List<string>();
        String importID = "";
        String type = "";
        Dictionary<string, string> drives;
        public WindowDeleteImport(String id, List<String> folder_path, String name, String nodetype)
        {
            InitializeComponent();
            rbRecordDelete.IsChecked = true;
            importID = id;
            folderpath = folder_path;
            lblImportName.Content = name;
            type = nodetype;
            if (type.Equals("import"))
            {
                lblQuestion.Content = "How do you want to delete the 'Import' named:";
            }
            else if (type.Equals("group"))
            {
                lblQuestion.Content = "How do you want to delete the 'Group' named:";

            }
            else
            {
                lblQuestion.Content = "How do you want to delete the 'CloudPack' :";
            }
            
            drives = new Dictionary<string, string>();
            lock (WindowMain.volumes)
            {
                foreach (MountedVolume volume in WindowMain.volumes)
                {
                    string key = "<-" + volume.Serial + ">::\\";
                    if (drives.ContainsKey(key))
                    {
                        drives[key] = volume.Drive;
                    }
                    else
                    {
                        drives.Add(key , volume.Drive); 
                    }
                }
            }
                
        }
            
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            WindowMain.self.BlackOut(true);
            Window.Top = Window.Top - 100;
        }

        new public void ShowDialog(Window owner)
        {

            this.Owner = owner;

            base.ShowDialog();
        }

        public void Show(Window owner)
        {

            this.Owner = owner;

            base.ShowDialog();
        }

        private void btnCancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;

            if (type.Equals("import"))
            {
                success = false;

                if (rbListDelete.IsChecked == true)
                {
                    
                        WindowMain.self.dbc.deleteImport(importID);
                        WindowMain.self.PeekTreeFill(2);
                        WindowMain.self.FillResults(false);
                        success = true;
                    
                }
                else if (rbRecordDelete.IsChecked == true)
                {
                    if (WindowMain.self.dbc.Open())
                    {
                        WindowMain.self.dbc.DeleteImportWithRecords(importID);
                        WindowMain.self.PeekTreeFill(2);
                        WindowMain.self.FillResults(false);
                        success = true;
                    }
                }
                else if (rbFileDelete.IsChecked == true)//delete files
                {
                    
                        if (WindowMain.ShowQuestion("Are you Really Really sure you want to delete the '" + this.lblImportName.Content + "' Import and all it’s files???  This action can’t be undone.", "") == Sid.Windows.Controls.TaskDialogResult.Yes)
                        {
                            foreach (String path in folderpath)
                            {
                                DirectoryInfo di = new DirectoryInfo(path);
                                di.Delete(true);
                                Directory.CreateDirectory(path);
                            }

                            WindowMain.self.dbc.DeleteImportWithRecords(importID);
                            WindowMain.self.PeekTreeFill(2);
                            WindowMain.self.FillResults(false);
                            success = true; 
                        
                    }
                }

                if (success)
                {
                    if (WindowMain.self.importIds_Tree_Show.Contains(importID))
                    {
                        WindowMain.self.importIds_Tree_Show.Remove(importID);
                    }
                    WindowMain.self.ShowInfoStripMessage("Import Removed!");
                    System.Media.SystemSounds.Beep.Play();
                    this.Close();
                }

            }
            else if (type.Equals("group"))
            {
                success = false;
                if (rbListDelete.IsChecked == true)
                {
                    Sid.Windows.Controls.TaskDialogResult tsr= WindowMain.ShowQuestion("Would you like to remove the associated Import to this Group also? (If one exists)", "");

                    if (tsr == Sid.Windows.Controls.TaskDialogResult.Yes)
                    {
                       
                            WindowMain.self.dbc.deleteGroupWithOrWithouttImport(importID, this.lblImportName.Content.ToString(), 1);
                            WindowMain.self.PeekTreeFill(1);
                            WindowMain.self.FillResults(false);
                            success = true;
                        
                    }
                    else if(tsr == Sid.Windows.Controls.TaskDialogResult.No)
                    {
                       
                            WindowMain.self.dbc.deleteGroupWithOrWithouttImport(importID, this.lblImportName.Content.ToString(), 0);
                            WindowMain.self.PeekTreeFill(1);
                            WindowMain.self.FillResults(false);
                            success = true;
                       
                    }
                }
                else if (rbRecordDelete.IsChecked == true)
                {
                    if (WindowMain.self.dbc.Open())
                    {
                        WindowMain.self.dbc.DeleteRecordsWithGroup(importID, Convert.ToString(this.lblImportName.Content));
                        WindowMain.self.PeekTreeFill(1);
                        WindowMain.self.FillResults(false);
                        success = true;
                    }
                }
                else if (rbFileDelete.IsChecked == true)//delete files
                {
                    
                        if (WindowMain.ShowQuestion("Are you Really Really sure you want want to delete the '" + this.lblImportName.Content + "' Group and all it’s files???  This action can’t be undone.", "") == Sid.Windows.Controls.TaskDialogResult.Yes)
                        {
                            DataTable dt = WindowMain.self.dbc.readFoldersForGroup(this.lblImportName.Content.ToString());
                            if (dt.Rows.Count > 0)//only goes in if there is group
                            {
                                WindowMain.self._SoundPlayer.KillBASS();

                                foreach (DataRow dr in dt.Rows)
                                {
                                    string path = dr["folder"].ToString();
                                    foreach (KeyValuePair<string, string> kvp in drives)
                                    {
                                        if (path.StartsWith(kvp.Key))
                                        {
                                            path = path.Replace(kvp.Key, kvp.Value);
                                            break;
                                        }
                                    }
                                    if (Directory.Exists(path))
                                    {
                                            try
                                            {
                                                DirectoryInfo di = new DirectoryInfo(path);
                                                di.Delete(true);
                                                Directory.CreateDirectory(path);
                                            }
                                            catch (Exception ex)
                                            {
                                                Utils.LogWrite(LogEventType.Error, string.Format("WindowDeleteImport: deleteFiles {0} {1}", path, ex.Message));
                                            }
                                    }
                                }
                            }

                            WindowMain.self.dbc.DeleteRecordsWithGroup(importID, Convert.ToString(this.lblImportName.Content));
                            WindowMain.self.PeekTreeFill(1);
                            WindowMain.self.FillResults(false);
                            success = true;


                    }
                }
                if (success)
                {
                    string name = this.lblImportName.Content.ToString();
                    if (name.Length > 0 && WindowMain.self.groupname_toShow.Contains(name))
                    {
                        WindowMain.self.groupname_toShow.Remove(name);
                    }
                    WindowMain.self.ShowInfoStripMessage("Group Removed!");
                    System.Media.SystemSounds.Beep.Play();
                    this.Close();
                }
            }
        }
       
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            WindowMain.self.BlackOut(false);

        }
    }
}
