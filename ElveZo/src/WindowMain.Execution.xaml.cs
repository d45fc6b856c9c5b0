/*
 * Switches the main window's interactive controls off and on around activation. DisableAppFeatures
 * greys out the grids, search boxes and tree, shows the rctFade overlay and can open the
 * activation dialog, and ReEnableAppFeatures restores the same set of controls. When a watched
 * process exits, p_Exited checks activation and, if that passes, runs TAIsActivated on the UI
 * thread to set isActivated and re-enable the controls.
 */
using System;
using System.Diagnostics;
using System.Transactions;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web;


using ElveZo.Configuration;
using ElveZo.Chunks;


using System.Windows.Media.Animation;
using System.Diagnostics.Eventing.Reader;
namespace ElveZo
{
public partial class WindowMain : Window
{
public void p_Exited(object sender, EventArgs e)
        {
            ((Process)sender).Exited -= new EventHandler(p_Exited);
            // The handler detaches itself first, so it runs once per process. Exited can be raised
            // off the UI thread, so the state change goes through Dispatcher.Invoke.
            if (ta.IsActivated()) //If a license key is within the key's allotted time frame it will return true.
            {
                this.Dispatcher.Invoke(new TAIsActivatedDelegate(TAIsActivated), new object[] { });
            }
        }
private void TAIsActivated()
        {
            isActivated = true;
            ReEnableAppFeatures();
        }
public void DisableAppFeatures(bool bShow)
        {
            dgdDetails.IsEnabled = false;
            dataGridResults.IsEnabled = false;
            dataGridResults.Opacity = 0.6;
            dgdBrowser.IsEnabled = false;
            expLeft.IsEnabled = false;
            rctFade.Visibility = Visibility.Visible;
            txtBoxSearch1.IsEnabled = false;
            txtBoxSearch1.Opacity = 0.6;
            txtBoxSearch2.IsEnabled = false;
            txtBoxSearch2.Opacity = 0.6;
            txtBoxSearch3.IsEnabled = false;
            txtBoxSearch3.Opacity = 0.6;
            txtBoxSearch4.IsEnabled = false;
            txtBoxSearch4.Opacity = 0.6;
            grdPeekTree.IsEnabled = false;
            // bShow adds a beep and the modal WindowActivate dialog; if showing it throws, the
            // main window is closed.
            if (bShow)
            {
                try
                {
                    System.Media.SystemSounds.Beep.Play();
                    WindowActivate win = new WindowActivate(4, true, ref settings);
                    win.ShowDialog();

                }
                catch (System.Exception)
                {
                    this.Close();
                }
            }
        }
public void ReEnableAppFeatures()
        {
            dgdDetails.IsEnabled = true;
            dataGridResults.IsEnabled = true;
            dataGridResults.Opacity = 1;
            dgdBrowser.IsEnabled = true;
            expLeft.IsEnabled = true;
            rctFade.Visibility = Visibility.Hidden;
            txtBoxSearch1.IsEnabled = true;
            txtBoxSearch1.Opacity = 1;
            txtBoxSearch2.IsEnabled = true;
            txtBoxSearch2.Opacity = 1;
            txtBoxSearch3.IsEnabled = true;
            txtBoxSearch3.Opacity = 1;
            txtBoxSearch4.IsEnabled = true;
            txtBoxSearch4.Opacity = 1;
            grdPeekTree.IsEnabled = true;
        }
}
}
