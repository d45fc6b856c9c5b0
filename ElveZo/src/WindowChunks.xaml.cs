/*
 * Dialog for choosing which metadata chunk kinds are imported, edited and transferred, backed by
 * the shared WindowMain.settings object. Window_Loaded copies the stored flags into the checkboxes
 * and darkens the main window with BlackOut(true); Window_Closed reverses that with
 * BlackOut(false). Each checkbox handler writes its value straight into settings as soon as it
 * fires, so there is no confirm or cancel step and closing the dialog by any route keeps every
 * change. Reset works only by assigning checkbox states and letting the handlers those assignments
 * raise write the defaults.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Controls;




namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowChunks.xaml
    /// </summary>
    public partial class WindowChunks : Window
    {
        /// <summary>
        /// When false, Window_Loaded shifts the dialog up by 100 units; a caller must set it before
        /// the dialog loads for it to have any effect.
        /// </summary>
        public bool bTop;

        public WindowChunks()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Sets the owner before the modal call so ownership is in place when the dialog opens; the
        /// call blocks until the dialog closes and its result is discarded.
        /// </summary>
        public void ShowDialog(Window owner)
        {
            Owner = owner;
            base.ShowDialog();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Paired with BlackOut(false) in Window_Closed, so the main window is restored only
            // when this dialog closes.
            WindowMain.self.BlackOut(true);
            if (!this.bTop) Window.Top -= 100;

            // In Lite mode the UCS import box is always shown unchecked, whatever
            // IsImportUCSEnable holds.
            if (WindowMain.self.IsLite)
                chkChunkImportUCS.IsChecked = false;
            else
                chkChunkImportUCS.IsChecked = WindowMain.settings.IsImportUCSEnable;
            chkChunkImportIXML.IsChecked = WindowMain.settings.IsImportiXMLEnable;
            chkChunkImportIXMLAlt.IsChecked = WindowMain.settings.IsImportiXMLAltEnable;
            // The AXML box is the inverse of IgnoreInjectorPlaybackRegions: a stored true shows
            // the box unchecked.
            chkChunkImportAXML.IsChecked = !WindowMain.settings.IgnoreInjectorPlaybackRegions;
            chkChunkImportBext.IsChecked = WindowMain.settings.IsImportBEXTEnable;
            chkChunkImportSNDM.IsChecked = WindowMain.settings.IsImportSNDMEnable;
            chkChunkImportNMIX.IsChecked = WindowMain.settings.IsImportNMIXEnable;
            chkChunkImportID3.IsChecked = WindowMain.settings.IsImportID3Enable;
            chkChunkImportLIST.IsChecked = WindowMain.settings.IsImportLISTEnable;

            chkChunkEditIXML.IsChecked = WindowMain.settings.IsEditiXMLEnable;
            chkChunkEditBext.IsChecked = WindowMain.settings.IsEditBEXTEnable;
            chkChunkEditID3.IsChecked = WindowMain.settings.IsEditID3Enable;
            chkChunkEditLIST.IsChecked = WindowMain.settings.IsEditLISTEnable;

            chkChunkTransferIXML.IsChecked = WindowMain.settings.IsTransferiXMLEnable;
            chkChunkTransferAXML.IsChecked = WindowMain.settings.IsTransferAXMLEnable;
            chkChunkTransferBext.IsChecked = WindowMain.settings.IsTransferBEXTEnable;
            chkChunkTransferID3.IsChecked = WindowMain.settings.IsTransferID3Enable;
            chkChunkTransferLIST.IsChecked = WindowMain.settings.IsTransferLISTEnable;
            chkChunkTransferCUE.IsChecked = WindowMain.settings.IsTransferCUEEnable;
            chkChunkTransferFMT.IsChecked = WindowMain.settings.IsTransferFMTChannelOrderEnable;

            // With cmbUCS at index 0 the UCS box is disabled and dimmed along with its label; it
            // keeps whatever checked state the lines above gave it.
            if (WindowMain.self.cmbUCS.SelectedIndex == 0)
            {
                this.chkChunkImportUCS.Opacity = 0.3;
                this.chkChunkImportUCS.IsEnabled = false;
                this.lblUCS.Opacity = 0.3;
            }

            // The help text stays hidden until the pointer enters imageInfo; the mouse handlers
            // below toggle it.
            txtInfo.Visibility = Visibility.Hidden;

            Window.Opacity = 1.0;
        }

        #region "Import / Edit / Transfer Actions"

        /// <summary>
        /// Checking iXML import brings the alternate-iXML box back to full opacity; unchecking dims
        /// it to 0.2. This is visual only, since the alternate box stays enabled and its setting is
        /// left as it is.
        /// </summary>
        private void chkChunkImportIXML_Checked(object sender, RoutedEventArgs e)
        {
            this.chkChunkImportIXMLAlt.Opacity = 1;
            WindowMain.settings.IsImportiXMLEnable = true;

        }


        private void chkChunkImportIXML_Unchecked(object sender, RoutedEventArgs e)
        {
            this.chkChunkImportIXMLAlt.Opacity = 0.2;
            WindowMain.settings.IsImportiXMLEnable = false;
        }


        private void chkChunkImportIXMLAlt_Checked(object sender, RoutedEventArgs e)
        {
            // The warning appears only when the setting moves from false to true. If
            // Window_Loaded's restore of a stored true value raises this event, the setting is
            // already true and no message is shown.
            if (!WindowMain.settings.IsImportiXMLAltEnable)
            {
                MessageBox.Show("This setting is for older iXML compatibilty. Leave this OFF if you " +
                  "do not know what it is and you can always read more about it in the user manual."
                  + "\r\n\r\nNOTE: this setting will default back to OFF on next launch of ElveZo by design.");
            }
            WindowMain.settings.IsImportiXMLAltEnable = true;
        }


        private void chkChunkImportIXMLAlt_Unchecked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsImportiXMLAltEnable = false;
        }


        /// <summary>
        /// Inverse mapping: checking AXML import stores false in IgnoreInjectorPlaybackRegions.
        /// </summary>
        private void chkChunkImportAXML_Checked(object sender, RoutedEventArgs e)
        {

            WindowMain.settings.IgnoreInjectorPlaybackRegions = false;

            var db = new DatabaseController();
            var win = new WindowImport(db, null, "");
        }


        private void chkChunkImportAXML_Unchecked(object sender, RoutedEventArgs e)
        {
            var db = new DatabaseController();
            // Unchecking AXML import stores true, so injector playback regions are ignored.
            WindowMain.settings.IgnoreInjectorPlaybackRegions = true;
            var win = new WindowImport(db, null, "");

        }


        private void chkChunkImportBext_Checked(object sender, RoutedEventArgs e)
        {
            // Reads the box's real state instead of assuming true, so the result is correct
            // whichever event raised the handler; a null IsChecked also yields false.
            WindowMain.settings.IsImportBEXTEnable = chkChunkImportBext.IsChecked == true;

        }


        private void chkChunkImportSNDM_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsImportSNDMEnable = chkChunkImportSNDM.IsChecked == true;

        }


        private void chkChunkImportNMIX_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsImportNMIXEnable = chkChunkImportNMIX.IsChecked == true;

        }


        private void chkChunkImportID3_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsImportID3Enable = chkChunkImportID3.IsChecked == true;

        }


        private void chkChunkImportLIST_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsImportLISTEnable = chkChunkImportLIST.IsChecked == true;

        }


        /// <summary>
        /// The iXML edit and transfer handlers come as Checked/Unchecked pairs that write fixed
        /// values, unlike the state-reading handlers used for the other chunk kinds.
        /// </summary>
        private void chkChunkEditIXML_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsEditiXMLEnable = true;

        }


        private void chkChunkEditIXML_Unchecked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsEditiXMLEnable = false;
        }


        private void chkChunkEditBext_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsEditBEXTEnable = chkChunkEditBext.IsChecked == true;

        }


        private void chkChunkEditID3_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsEditID3Enable = chkChunkEditID3.IsChecked == true;

        }


        private void chkChunkEditLIST_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsEditLISTEnable = chkChunkEditLIST.IsChecked == true;

        }


        private void chkChunkTransferIXML_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferiXMLEnable = true;
        }

        private void chkChunkTransferIXML_Unchecked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferiXMLEnable = false;
        }


        private void chkChunkTransferAXML_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferAXMLEnable = chkChunkTransferAXML.IsChecked == true;

        }


        private void chkChunkTransferBext_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferBEXTEnable = chkChunkTransferBext.IsChecked == true;

        }


        private void chkChunkTransferID3_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferID3Enable = chkChunkTransferID3.IsChecked == true;

        }


        private void chkChunkTransferLIST_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferLISTEnable = chkChunkTransferLIST.IsChecked == true;

        }


        private void chkChunkTransferCUE_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferCUEEnable = chkChunkTransferCUE.IsChecked == true;

        }

        private void chkChunkTransferFMTChannelOrder_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsTransferFMTChannelOrderEnable = chkChunkTransferFMT.IsChecked == true;

        }

        #endregion


        /// <summary>
        /// WPF raises Checked or Unchecked only when a box's state actually changes, so settings
        /// change only for boxes that differ from the defaults. For example, if AXML import is
        /// checked, setting it false raises the Unchecked handler, which stores
        /// IgnoreInjectorPlaybackRegions = true. The UCS box is set to false even while it is
        /// disabled.
        /// </summary>
        private void btnReset_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            chkChunkImportIXML.IsChecked = true;
            chkChunkImportUCS.IsChecked = false;
            chkChunkImportIXMLAlt.IsChecked = false;
            chkChunkImportAXML.IsChecked = false;
            chkChunkImportBext.IsChecked = true;
            chkChunkImportSNDM.IsChecked = true;
            chkChunkImportNMIX.IsChecked = true;
            chkChunkImportID3.IsChecked = true;
            chkChunkImportLIST.IsChecked = true;

            chkChunkEditIXML.IsChecked = true;
            chkChunkEditBext.IsChecked = true;
            chkChunkEditID3.IsChecked = false;
            chkChunkEditLIST.IsChecked = true;

            chkChunkTransferIXML.IsChecked = true;
            chkChunkTransferAXML.IsChecked = false;
            chkChunkTransferBext.IsChecked = true;
            chkChunkTransferID3.IsChecked = false;
            chkChunkTransferLIST.IsChecked = true;
            chkChunkTransferFMT.IsChecked = true;

            // Gives audible and status-line feedback in the main window, because the dialog itself
            // shows nothing once the boxes are updated.
            System.Media.SystemSounds.Beep.Play();
            WindowMain.self.SetMark("Chunks Reset to Defaults!");
        }


        private void imageInfo_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            txtInfo.Visibility = Visibility.Visible;
        }

        private void imageInfo_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            txtInfo.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Only F4 is handled, and it closes the dialog; every other key falls through unchanged.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F4:
                    Close();
                    break;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Runs however the dialog closes (close button, F4 or the title bar) and undoes the
            // BlackOut(true) from Window_Loaded.
            WindowMain.self.BlackOut(false);
        }

        #region "Activity

        /// <summary>
        /// Writes the UCS import flag directly. Window_Loaded may show this box unchecked in Lite
        /// mode, and cmbUCS index 0 disables it so it cannot be toggled.
        /// </summary>
        private void chkChunkImportUCS_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsImportUCSEnable = true;
        }

        private void chkChunkImportUCS_Unchecked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsImportUCSEnable = false;
        }
        #endregion
    }
}
