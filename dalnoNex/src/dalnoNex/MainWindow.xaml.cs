/*
 * Installs a REAPER plugin DLL that ships beside this program into the Plugins folder of a REAPER
 * install. On load the window looks for REAPER in fixed folders on the system drive, then in the
 * registry, and ticks the x64 or x86 box to match. If nothing is found, it turns installing off
 * and asks the user to browse for reaper.exe. The path fields are shared state: load, the browse
 * button and the check box handlers write them, and the install handler reads them for whichever
 * boxes are ticked. After a successful copy bComplete is set, and the next install request closes
 * the window instead of copying again.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Win32;
using Application = System.Windows.Application;

namespace dalnoNex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True only when REAPER was found under Program Files\REAPER and not under Program Files
        /// (x86)\REAPER. It makes the x86 install copy into reaperX86Path1, and browsing or ticking
        /// the x86 box clears it.
        /// </summary>
        private bool isOnlyx86 = false;
        /// <summary>
        /// Drive letter and colon with no trailing backslash. For example, a system folder of
        /// C:\Windows\system32 gives the root C:\ and then C:, so the paths below can append
        /// \Program Files and so on.
        /// </summary>
        string systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)).Replace(@"\", "");
        string reaperX86Path = @"";
        string reaperX86Path1 = @"";
        string reaperX64Path = @"";
        string reaperTempPath = @"";
        /// <summary>
        /// Set once a copy succeeds; from then on an install request closes the window.
        /// </summary>
        bool bComplete = false;
        public MainWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBlockSuccess.Visibility = Visibility.Hidden;
            txtBoxRunInfo.Visibility = Visibility.Hidden;
            bComplete = false;
            reaperX86Path = systemDrive + @"\Program Files (x86)\REAPER";
            reaperX86Path1 = systemDrive + @"\Program Files\REAPER";
            reaperX64Path = systemDrive + @"\Program Files\REAPER (x64)";
            // The x64 folder is tried first, then the two x86 locations; the first one found
            // decides which box is ticked.
            if (Directory.Exists(reaperX64Path) == true)
                checkButtonx64.IsChecked = true;
            else if (Directory.Exists(reaperX86Path) == true)
                checkButtonx86.IsChecked = true;
            else if (Directory.Exists(reaperX86Path1) == true)
            {
                checkButtonx86.IsChecked = true;
                isOnlyx86 = true;
            }
            else
            {
                // The key's default value is read as the install folder. The 32-bit view under
                // WOW6432Node is checked before the native key, and a hit returns early, which
                // skips the x64 key and the browse prompt.
                RegistryKey key86 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\REAPER");
                if (key86 == null || key86.GetValue(null) == null)
                    checkButtonx86.IsChecked = false;
                else
                {
                    reaperX86Path = key86.GetValue(null).ToString();
                    checkButtonx86.IsChecked = true;
                    return;
                }
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\REAPER");
                if (key == null || key.GetValue(null) == null)
                    checkButtonx64.IsChecked = false;
                else
                {
                    reaperX64Path = key.GetValue(null).ToString();
                    checkButtonx64.IsChecked = true;
                    return;
                }

                // Nothing was found, so installing stays off until a folder is browsed.
                btnInstall.IsEnabled = false;
                // A one-shot timer with a 1 ms interval shows the message just after Loaded
                // returns rather than inside it. Elapsed runs off the UI thread, so the message
                // box and the Browse button change go through Dispatcher.Invoke.
                System.Timers.Timer _Timer = new System.Timers.Timer();
                _Timer.Interval = 1f;
                _Timer.AutoReset = false;
                _Timer.Elapsed += (sender2, e2) =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        System.Windows.MessageBox.Show("We can't auto-locate your REAPER install location. Please select reaper.exe in and check x64 or x86.");
                        btnx64Browse.Visibility = Visibility.Visible;
                    }));
                };
                _Timer.Start();
            }
        }
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            if (bComplete == true)
            {
                this.Close();
                return;
            }

            if (checkButtonx64.IsChecked == false && checkButtonx86.IsChecked == false)
            {
                System.Windows.MessageBox.Show("REAPER Doesn't seem to be installed!");
                return;
            }
            // Both DLL variants are copied under this one name, so the plugin file inside Plugins
            // has the same name for x86 and x64.
            string targetFilePath = "reaper_elvezoRPI.dll";
            if (checkButtonx86.IsChecked == true)
            {
                // The source DLLs are looked up in the program's base directory. A missing file
                // only shows a message, and the other box, if ticked, is still tried.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\elvezoRPI.dll") == false)
                    System.Windows.MessageBox.Show("'elvezoRPI.dll' file is not found!");
                else
                {
                    try
                    {
                        // The copy overwrites an existing plugin file of the same name.
                        if (isOnlyx86 == false)
                            File.Copy(AppDomain.CurrentDomain.BaseDirectory + @"\elvezoRPI.dll", reaperX86Path + @"\Plugins\" + targetFilePath, true);
                        else
                            File.Copy(AppDomain.CurrentDomain.BaseDirectory + @"\elvezoRPI.dll", reaperX86Path1 + @"\Plugins\" + targetFilePath, true);
                        textBlockSuccess.Visibility = Visibility.Visible;
                        SystemSounds.Beep.Play();
                        btnSkip.Content = "Next";
                        bComplete = true;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Copy error: " + ex.Message);
                        txtBoxRunInfo.Visibility = Visibility.Visible;
                    }
                }
            }

            // This is not an else, so when both boxes are ticked both DLLs are copied, each to its
            // own folder.
            if (checkButtonx64.IsChecked == true)
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\elvezoRPIx64.dll") == false)
                    System.Windows.MessageBox.Show("'elvezoRPIx64.dll' file NOT found!");
                else
                {
                    try
                    {
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + @"\elvezoRPIx64.dll", reaperX64Path + @"\Plugins\" + targetFilePath, true);
                        textBlockSuccess.Visibility = Visibility.Visible;
                        SystemSounds.Beep.Play();
                        btnSkip.Content = "Next";
                        bComplete = true;
                    }
                    catch (Exception ex)
                    {
                        SystemSounds.Beep.Play();
                        System.Windows.MessageBox.Show("Copy error: " + ex.Message);
                        txtBoxRunInfo.Visibility = Visibility.Visible;
                    }
                }
            }
            // bComplete is true if either copy succeeded, even when the other failed. The button
            // is then disabled and dimmed.
            if (bComplete == true)
            {
                SystemSounds.Beep.Play();
                txtBoxRunInfo.Visibility = Visibility.Visible;
                txtBoxRunInfo.Text = "Successfully Installed!";
                btnSkip.Content = "Next";
                btnInstall.IsEnabled = false;
                btnInstall.Opacity = 0.3;
            }
        }
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.I)
            {
                // The handler is called directly, so it runs even while the install button is
                // disabled. It ignores its arguments, so null is passed.
                btnInstall_Click(null, null);
                e.Handled = true;
            }
        }
        private void Btnx64Browse_Click(object sender, RoutedEventArgs e)
        {
            // Clearing every path means only a check box that is ticked supplies the browsed
            // target folder.
            reaperX64Path = @"";
            reaperX86Path = @"";
            reaperX86Path1 = @"";
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.InitialDirectory = systemDrive;
            openFileDialog.Filter = "Executable files|*.exe|All files|*.*";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only the folder holding the chosen file is kept. It is also stored so the check
                // box handlers can reuse it later.
                this.reaperTempPath = Path.GetDirectoryName(openFileDialog.FileName);
                if (checkButtonx64.IsChecked == true)
                    reaperX64Path = reaperTempPath;
                if (checkButtonx86.IsChecked == true)
                {
                    reaperX86Path = reaperTempPath;
                    isOnlyx86 = false;
                }
                // Enabling both boxes also lets the Checked and Unchecked handlers below act,
                // since each one does nothing while its box is disabled.
                btnInstall.IsEnabled = true;
                checkButtonx64.IsEnabled = true;
                checkButtonx86.IsEnabled = true;
            }
        }
        private void CheckButtonx64_Checked(object sender, RoutedEventArgs e)
        {
            // Only an enabled box changes the path. Ticking copies the last browsed folder, which
            // is empty until Browse has picked one.
            if (checkButtonx64.IsEnabled == true)
                reaperX64Path = reaperTempPath;
        }
        private void CheckButtonx64_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unticking empties the x64 target, which is filled again only by ticking the box or
            // by browsing.
            if (checkButtonx64.IsEnabled == true)
                reaperX64Path = @"";
        }
        private void CheckButtonx86_Checked(object sender, RoutedEventArgs e)
        {
            // Ticking x86 points reaperX86Path at the browsed folder and drops the Program
            // Files\REAPER case, so the install uses reaperX86Path again.
            if (checkButtonx86.IsEnabled == true)
            {
                reaperX86Path = reaperTempPath;
                isOnlyx86 = false;
            }
        }
        private void CheckButtonx86_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unticking empties the x86 target in the same way as the x64 handler.
            if (checkButtonx86.IsEnabled == true)
                reaperX86Path = @"";
        }
        private void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            // Closes without installing. After a success its label reads Next, but it does the
            // same thing.
            this.Close();
        }
    }
}
