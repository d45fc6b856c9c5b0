/*
 * Runs part of the main window's startup, licensing and editing logic, working through the
 * window's shared fields and settings. For licensing, CheckCloudOfflineKey accepts a local
 * certificate file only for this machine's MAC address and only until its stored deadline, and
 * CheckSubscriptionLicense asks the license server whether the ticket is activated.
 * KillListDownloadCompleted trims the downloaded list, saves it to the temp folder and then runs
 * CheckIsKilled on it. Before a cell in the details grid can be edited,
 * dgdDetails_PreparingCellForEdit asks IsEditableInDetails, which checks the mode, file types and
 * field, then puts the value cell into edit. InitialiseComboBoxValues must fill the search combos
 * before SetProgramControls can match the saved search fields against them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Drawing;
using System.Data;
using System.Data.SQLite;
using System.Text;
using System.Net.NetworkInformation;
using System.Diagnostics;
using Microsoft.Win32;
using System.Media;
using System.ComponentModel;
using ElveZo;
using ExtendedGrid.ExtendedGridControl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Net;
using System.ServiceModel;
using System.Windows.Controls.Primitives;
using Microsoft.VisualBasic;
using System.Web;
using System.Timers;
using System.Net.Mime;
using System.Net.Http;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using System.Data.OleDb;
using System.Data.Odbc;
namespace ElveZo
{
	/// <summary>
	/// Interaction logic for WindowMain.xaml
	/// </summary>
	//Purpose of this window: 
		//(1) Show Search Results Window
		//(2) Single File Edit Window
		//(3) Batch File Edit Window
		//(4) Filler Window
	public partial class WindowMain: Window, System.Windows.Forms.IWin32Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
	{	
        /// <summary>
        ///     Check the cloud Certificate Key - .. 
        /// </summary>
        /// <returns></returns>
        private bool CheckCloudOfflineKey()
        {
            //Check if Certificate Key exists
            var fname = CloudOfflineKeyManager.Instance.getCertFilePathFromKeyPath(curLicense.LicensePath);
            // With no certificate file the method returns false at once and changes no state and
            // no labels.
            if (!File.Exists(fname))
            {
                return false;
            }
            // The grace span is 24 * 60 = 1440 minutes (one day), or 4 * 1440 = 5760 minutes (four
            // days) when an internet connection is reported; it is used only when the certificate
            // holds no grace value yet.
            double plusMinutes = 24.0 * 60;
            if (self.IsInternetConnection)
                plusMinutes = 4 * 24.0 * 60;
            // Loads the certificate into the singleton, which fills grace_period_started and
            // system_id for the checks below.
            CloudOfflineKeyManager.Instance.readFile(fname);

            // create Grace Perion Deadline if not exists
            if (CloudOfflineKeyManager.Instance.grace_period_started == "")
            {
                // First use writes now plus plusMinutes to the certificate; the value in
                // grace_period_started is then read as the deadline further down.
                CloudOfflineKeyManager.Instance.updateCertFile(DateTime.Now.AddMinutes(plusMinutes));
            }

            // check if the key is for this system
            var currentMACID = GetMACAddress();
            // The key is bound to the MAC address; a mismatch refuses it even though a deadline
            // may already have been written above.
            if (CloudOfflineKeyManager.Instance.system_id != currentMACID)
            {
                return false;
            }

            // calculate deadline..
            IsCloudOfflineKey = true;
            var gg_deadline = Convert.ToDateTime(CloudOfflineKeyManager.Instance.grace_period_started);
            // Remaining time until the deadline; all parts of a TimeSpan share its sign, so any
            // negative part means the deadline is past.
            var remainTs = gg_deadline.Subtract(DateTime.Now);
            if (remainTs.Days < 0 || remainTs.Hours < 0 || remainTs.Minutes < 0)
            {
                return false;
            }
            else
            {
                // Invoke runs the label updates on the UI thread and waits for them, so this
                // method can be called from a background thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            lblSubscription1.Content = "License Server CheckIn Failed";
                            lblSubscription2.Content = "Using Offline Certificate";
                            // Example: 1 day 3 h 25 min left gives 1*24+3 = 27, then "." and 25,
                            // so the label reads "Cert. Expires: 27.25 hours"; the part after the
                            // dot is minutes, not a fraction of an hour.
                            lblSubscription3.Content = "Cert. Expires: " + ((((int)remainTs.Days) * 24 + ((int)remainTs.Hours)).ToString() + "." + ((int)remainTs.Minutes).ToString()) + " hours";
                            btnRegister.Content = "Offline";
                        }));
                // The watchdog is started only when a valid, unexpired key is accepted.
                StartWatchDogCloudOfflineKey();
                return true;
            }
        }
		///====================================================================
		/// Check Subscription Status
		/// >> 2021/07.23.
		///====================================================================
		private int CheckSubscriptionLicense()
		{
			// Returns 1 when the server reports "activated", 0 for any other status, and -1 after
			// any exception, such as a network, parse or settings error, which is logged.
			try
			{
                // The built-in base address is used unless settings.baseURLs has a "wp-json"
                // entry, in which case "/license" is appended to that entry.
                var cloud_base_url = "https://www.soundlib-vendor.example/wp-json/license";
                if(settings.baseURLs.ContainsKey("wp-json"))
                {
                    cloud_base_url = settings.baseURLs["wp-json"] + "/license";
                }

                string mac_addr = GetMACAddress();
                string username = Environment.UserName;
                string machinename = Environment.MachineName;
                // The ticket number, the MAC address as serial, the Windows user name and the
                // machine name are placed into the query string exactly as they are.
                string url = string.Format("{0}/cloud/login/?ticket_number={1}&serial={2}&user={3}&machine={4}", cloud_base_url, sTicketNumber, mac_addr, username, machinename);
                Uri uri = new Uri(url);

                // A new HttpClient is created on every call.
                System.Net.Http.HttpClient httpClient = new HttpClient();
                var get_t = httpClient.GetStringAsync(uri);
                // Reading Result blocks the calling thread until the response arrives; a failed
                // request throws here and lands in the catch.
                var result = get_t.Result;

                JObject json_data = JObject.Parse(result);
                // A missing "status" property gives an empty string, which leads to 0; the
                // comparison ignores case.
                var status = Convert.ToString(json_data.GetValue("status"));
                if (status.ToLower() == "activated")
                    return 1;
                else
                    return 0;
            }
            catch(Exception ee)
			{
                Utils.LogWrite(LogEventType.Error, "CheckSubscriptionLicense: " + ee.Message);
            }
            return -1;
        }

        private void StopPingTimerForSubscriptionLicense()
        {
            // Stop, then Close to release the timer, then null the field, so calling this again
            // does nothing and other code can test the field for null.
            if (_ping_timer_for_sublicense != null)
            {
                _ping_timer_for_sublicense.Stop();
                _ping_timer_for_sublicense.Close();
                _ping_timer_for_sublicense = null;
            }
        }

		/// <summary>
		/// Init the Submenu List 
		/// </summary>
        void InitSubMenuForIndexesMenu()
		{
			// Unchecks all nine index choices.
			mnuSubIndexesFTS.IsChecked = false;
			mnuSubIndexesDescFname.IsChecked = false;
			mnuSubIndexesDescFnameCategory.IsChecked = false;
			mnuSubIndexesDescFnameDir.IsChecked = false;
			mnuSubIndexesDescFnameFolder.IsChecked = false;
			mnuSubIndexesDescKeywords.IsChecked = false;
			mnuSubIndexesFnameFolder.IsChecked = false;
			mnuSubIndexesFnameDescKwrds.IsChecked = false;
			mnuSubIndexesFnameDescCatKwrds.IsChecked = false;
		}
		
		///====================================================================
        /// Kilist call back - Download
		///====================================================================
        void KillListDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // If the event args are not of the string-download type, resOpen is null and the
                // exception is caught below.
                var resOpen = e as DownloadStringCompletedEventArgs;

                Utils.LogWrite(LogEventType.Information, "KillList Download Completed! >>>>>>>>>>>");
                // appDataTemp is joined without a separator, so it has to end with one already.
                string killListFile = this.appDataTemp + @"killList.xml";

                //Save the Kill List in Temp
                if (File.Exists(killListFile))
                    File.Delete(killListFile);
                // The old file is deleted first, so the list is written fresh each time; the using
                // block closes the file before CheckIsKilled runs.
                using (FileStream fileStream = File.Create(killListFile))
                {
                    // Drops the first 8 and last 2 characters of the reply, e.g. a 100-character
                    // reply keeps characters 8 to 97 (90 characters); a reply shorter than 10
                    // characters throws and is caught.
                    String strKilllist = resOpen.Result.Substring(8, resOpen.Result.Length - 8 - 2);
                    // Removes every backslash and puts each pair of adjacent tags on separate
                    // lines before the text is saved as UTF-8.
                    strKilllist = strKilllist.Replace("\\", "").Replace("><", ">" + Environment.NewLine + "<");
                    byte[] author = System.Text.Encoding.UTF8.GetBytes(strKilllist);
                    fileStream.Write(author, 0, author.Length);
                }

                // Extract Kill List
                Utils.LogWrite(LogEventType.Information, "KILL LIST CHECK START!!");
                // Runs the kill-list check on the file just written.
                CheckIsKilled();
                Utils.LogWrite(LogEventType.Information, "KILL LIST CHECK END!");
            }
            catch (Exception exp)
            {
                Utils.LogWrite(LogEventType.Error, "KillListDownloadCompleted: ERROR >>  " + exp.Message);
                // A failed download also ends here, because reading Result rethrows the download
                // error.
                this.SetMark("Error: Downloading Kill List");
            }
        }

		///====================================================================
		///Initialise rename panel with any saved values
		///====================================================================        
		private void InitialiseRenamePanel()
		{
			txtBoxPre.Text = settings.RenamePre;
			txtBoxPost.Text = settings.RenamePost;
			txtBoxRenameReplace.Text = settings.RenameReplace;
			txtBoxRenameWith.Text = settings.RenameWith;
			lstBoxUserPreset_Loaded();
		}

		private void dgdDetails_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
		{
            // Set to true first and cleared again on every refusal below.
            isDetailEditable = true;

            var isHTTPFile = false;
            // The selected search result decides if the file is remote: its folder column is
            // stored encrypted, and a decrypted value starting with "http" marks an HTTP file.
            DataRowView drv = (DataRowView)dataGridResults.SelectedItem;
            if (drv != null)
            {
                //search result row                
                System.Data.DataRow focusedRow = drv.Row;
                var sFolder = focusedRow["folder"].ToString();
                sFolder = Encryption.Decrypt(sFolder);
                if (sFolder.StartsWith("http"))
                    isHTTPFile = true;
            }
            // IsEditableInDetails is tested first, so its side effects (pausing playback, clearing
            // fileextension, putting the value cell into edit) happen on every prepare; any
            // refusal cancels the edit.
            if (!IsEditableInDetails(e.Row) || !BIsDrawn || IsUnPurchasedCP || isHTTPFile)
            {
                isDetailEditable = false;
                dgdDetails.CancelEdit();
                // Only the unpurchased and HTTP cases beep here; other refusals show their
                // messages inside IsEditableInDetails.
                if (IsUnPurchasedCP || isHTTPFile)
                {
                    System.Media.SystemSounds.Beep.Play();
                    this.SetMark("Not Allowed with HTTP Files!");
                }
                return;
            }

            // Playback is paused while a value is being edited.
            _SoundPlayer.Pause();
            // Column 1 is the value column; each new edit gets a new autocomplete manager whose
            // suggestions come from the database for the field named in that row's "Field" column.
            if (e.Column.DisplayIndex == 1)
            {
                DataRowView detailRow = (DataRowView)e.Row.Item;
                TextBox txtBox = e.EditingElement as TextBox;
                // Create the AutoCompleteManager
                _autoCompleteManager = new AutoCompleteManager(txtBox, true);

                // Create the DataProvider
                DetailsBoxSuggestionProvider dataProvider = new DetailsBoxSuggestionProvider(Convert.ToString(detailRow.Row["Field"]));
                dataProvider.SetPossibleValuesFromDB();
                _autoCompleteManager.DataProvider = dataProvider;
                this._autoCompleteManager.Asynchronous = true;
            }
        }

        //check if given grid row is editable.
        public bool IsEditableInDetails(DataGridRow row)
        {
            // Lite mode never allows editing; it moves focus back through SnapFocus and refuses.
            if (this.IsLite == true)
            {
                this.SnapFocus();
                return false;
            }
            _SoundPlayer.Pause();
            // Cleared on every call so a stripped extension from an earlier edit does not carry
            // over; it is set again only for a filename edit below.
            fileextension = "";
			// An empty details grid refuses, while a null row with a non-empty grid skips every
			// check and reaches the final return true.
			if (this.dgdDetails.Items.Count > 0)
			{
				if (row != null)
				{
					//2) PEEK HOLDS SO NO EDITING
					if (this.TabState == 4)
					{
						this.SetMark("NOT Allowed for PeekTree Items!");
						return false;
					}
					else //editable tabstate
					{
                        DataRowView drv = (DataRowView)row.DataContext;
						
						// The cells are found by the details grid's SelectedIndex, not by the row
						// passed in; column 0 holds the field name and column 1 its value.
						int selIndex = this.dgdDetails.SelectedIndex;
                        var fieldCell = DataGridHelper.GetCell(dgdDetails, selIndex, 0);
                        var valueCell = DataGridHelper.GetCell(dgdDetails, selIndex, 1);
						//set field cell to not enabled 
                        fieldCell.IsEnabled = false;
                        fieldCell.IsEditing = false;

						//3) UNAPPROVED FILE TYPES - check the types of files that 
						//are selected, if they include denied types, then return
                        List<SelectedRow> selectedRows = this.GetFilesInfo();
                        // If not every selected file exists, the edit is refused.
                        if (checkDoAllSelectedExist(selectedRows) == false) return false;
                        // Both lists hold lower-case names with underscores, matching a display
                        // name after ToLower and replacing spaces, e.g. "Track Title" becomes
                        // "track_title".
                        List<string> mp3ExceptFields = new List<string>() { "artist", "cd_title", 
																			"genre", "track_title", "composer", 
																			"comments", "publisher", "cue_number",
																			"bpm"};
                        List<string> flacExceptFields = new List<string>() { "cd_title", "artist",
                                                                            "description", "original_date", "originator",
                                                                            "comments", "location", "publisher", "track_title",
                                                                            "composer", "genre", "episode", "copyright",
                                                                            "manufacturer", "notes", "unique_id", "cue_number" };
                        // For every selected file, a field other than filename is allowed for WAV
                        // and AIFF files, for MP3 only if it is in mp3ExceptFields and for FLAC
                        // only if it is in flacExceptFields; e.g. "Description" is refused when
                        // any MP3 is selected, since "description" is not in the MP3 list.
                        foreach (SelectedRow file in selectedRows)
                        {
                            // The field cell is read as a TextBlock here; every check in this loop
                            // uses its text.
                            var sf = fieldCell.Content as TextBlock;

                            if (!sf.Text.ToLower().Equals("filename"))
                            {
                                if (!file.isWaveFile() && !file.isAiffFile())
                                {
                                    if(!(file.isMP3File() && mp3ExceptFields.Contains(sf.Text.ToLower().Replace(" ", "_"))))
                                    {
                                        if (!(file.isFlacFile() && flacExceptFields.Contains(sf.Text.ToLower().Replace(" ", "_"))))
                                        {
                                            SystemSounds.Beep.Play();
                                            this.SetMark("Non-Editable field for file [type]");
                                            return false;
                                        }
                                    }
                                }
                            }

                            // A track title that contains both "TRK" and "=" blocks track-title
                            // edits for the whole selection.
                            if (sf.Text.ToLower().Equals("track title"))
                            {
                                string tracktitle = file.sTrackTitle;
                                if (tracktitle.Contains("TRK") && tracktitle.Contains("="))
                                {
                                    this.dataGridResults.Focus();
                                    SystemSounds.Beep.Play();
                                    this.SetMark("Denied for Field Recorders!");
                                    return false;
                                }
                            }
                        }

                        // ADD MULTIPLE ROW EDITING CASES
                        var isVisible = false;
                        var isBatchEdit = false;
						//case where edited
                        if (Convert.ToString(drv.Row["id"]).Length > 0)
                        {
                            if (fieldCell.Content is TextBlock)
                            {
								var sf = fieldCell.Content as TextBlock;
                                
                                if (settings.editableFields.Contains(sf.Text.ToLower().Replace(" ", "_")))
                                {
									if (sf.Text.ToLower().Equals("filename") && (dataGridResults.SelectedItems.Count == 1))
									{
										isBatchEdit = true;
										isVisible = true;
									}
									else if (sf.Text.ToLower().Equals("filename") && (dataGridResults.SelectedItems.Count > 1))
									{
										isVisible = false;
									}
                                    else
                                    { 
										isVisible = true;
                                    }
                                }

                            }
                            else if (fieldCell.Content is TextBox)
                            {
								var sf = fieldCell.Content as TextBox;                                
                                if (settings.editableFields.Contains(sf.Text.ToLower().Replace(" ", "_")))
                                {
                                    if (sf.Text.ToLower().Equals("filename") && (dataGridResults.SelectedItems.Count == 1))
                                    {
										isBatchEdit = true;
                                        isVisible = true;
                                    }
                                    else if (sf.Text.ToLower().Equals("filename") && (dataGridResults.SelectedItems.Count > 1))
                                    {
                                        isVisible = false;
                                    }
                                    else
                                    {
                                        isVisible = true;
                                    }
                                }
                            }

                        }
						//case where batch edited
                        else if (Convert.ToString(drv.Row["id"]).Length == 0)
						{
							bool isFieldRowAllowed = false;
                            if (fieldCell.Content is TextBlock)
                            {
								var sf = fieldCell.Content as TextBlock;
								if (sf.Text.ToLower().Equals("filename") || sf.Text.ToLower().Equals("description"))
								{
									//can edit in batch mode
									if (sf.Text.ToLower().Equals("filename"))
									{
										isBatchEdit = true;
									}
									isFieldRowAllowed = true;
									isVisible = true;
								}
                            }
                            else if (fieldCell.Content is TextBox)
                            {
								var sf = fieldCell.Content as TextBox;
								if (sf.Text.ToLower().Equals("filename") || sf.Text.ToLower().Equals("description"))
								{
									//can edit in batch mode
									if (sf.Text.ToLower().Equals("filename"))
									{
										isBatchEdit = true;
									}									
									isFieldRowAllowed = true;
									isVisible = true;
								}
                            }
							// Any other field on the batch row is refused.
							if(!isFieldRowAllowed)
							{
								return false;
							}
                        }

                        // set edit for value cell
                        if (isVisible)
                        {
							valueCell.IsEditing = true; 
                            if (valueCell.Content is TextBox)
                            {
                                var sf = valueCell.Content as TextBox;
                                // For a filename, everything from the last dot on is kept in
                                // fileextension and removed from the text, e.g. "rain.take2.wav"
                                // gives fileextension ".wav" and text "rain.take2".
                                if ((sf.Text.Length > 0 && sf.Text.Contains(".")) && isBatchEdit)
                                {
                                    fileextension = sf.Text.Substring(sf.Text.LastIndexOf("."));
                                    sf.Text = sf.Text.Substring(0, sf.Text.LastIndexOf("."));
                                }
                                sf.SelectAll(); //select text
                            }
							valueCell.Focus();
							// Keyboard focus is queued on the dispatcher at Render priority rather
							// than set at once, so it runs after the focus and editing changes
							// made just above.
							valueCell.Dispatcher.BeginInvoke(new Action(delegate ()
							{
								Keyboard.Focus(valueCell.Content as IInputElement);
							}), System.Windows.Threading.DispatcherPriority.Render);
                        }
                        else
                        {
                            // Fields that match none of the rules above end here and are not
                            // edited.
                            return false;
                        }
					}
				}
			}
            else
            {
                return false;
            }
            return true;
		}
		

		private void dgdDetails_AutoGeneratingColumn(object sender,
            System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
		{
			// The id column is never shown, and the Field column is read-only, so only values can
			// change.
			if(e.PropertyName == "id")
            {
				e.Cancel = true;
            }
            if (e.Column.Header.ToString() == "Field")
            {
                e.Column.IsReadOnly = true;
            }
		}

		#region ve part

        //It is supposed to provide a way to get range of rows in a datagrid
        public IEnumerable<DataGridRow> GetDataGridRows(ExtendedDataGrid grid)
        {
            // A null ItemsSource yields one null element, not an empty sequence; items whose row
            // container has not been generated, such as virtualised rows, are skipped.
            var itemsSource = grid.ItemsSource as IEnumerable;
            
            if (null == itemsSource)
            {
                yield return null;
                yield break;
            }
            foreach (var item in itemsSource)
            {
                var drow = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                if (null != drow) yield return drow;
            }
        }

        /// <summary>
        /// Same walk for the other grid control type, using its own container lookup.
        /// </summary>
        public IEnumerable<Xceed.Wpf.DataGrid.DataRow> GetDataGridRows(Xceed.Wpf.DataGrid.DataGridControl grid)
        {
            var itemsSource = grid.ItemsSource as IEnumerable;
            if (null == itemsSource)
            {
                yield return null;
                yield break;
            }

            foreach (object obj in itemsSource)
            {
                var drow = grid.GetContainerFromItem(obj) as Xceed.Wpf.DataGrid.DataRow;
                if (null != drow) yield return drow;
            }
        }

		#endregion
		

		///====================================================================
		///This is a horrid procedure (requestbringintoview).  It is necessary to
		///prevent the horizontal scrolling of the datagrid whilst retaining
		///non-user-initiated scrolling such as arrow keys
		///THIS IS A HORRID PROCEDURE (requestbringintoview)
		///====================================================================        
        private void scp_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Unless Up or Down is held, bring-into-view requests are swallowed so the grid does
            // not scroll sideways; when idRandonClick is set, one request goes through and the
            // flag is cleared.
            if (!Keyboard.IsKeyDown(Key.Up) && !Keyboard.IsKeyDown(Key.Down))
            {
                e.Handled = true;
                if (idRandonClick == true)
                {
                    e.Handled = false;
                    idRandonClick = false;
                }
            }
        }

		///====================================================================
		///SCROLL HANDLERS for manual mouse scrolling through the results grid
		///====================================================================
        private void dgdBrowser_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // isThisPageUPDown is used once: the first vertical scroll after it is set clears it
            // and moves the selection by the scroll amount, e.g. from index 10 a change of +15
            // selects 25 and -5 selects 5.
            if ((e.VerticalChange != 0) && (isThisPageUPDown == true))
            {
                // this page up/down
                isThisPageUPDown = false;
                if ((e.VerticalChange > 0))
                { // down
                    dgdBrowser.SelectedIndex = oldSelctedIndexForResults + Convert.ToInt32(e.VerticalChange);
                }
                else if ((e.VerticalChange < 0))
                { // up
                    dgdBrowser.SelectedIndex = oldSelctedIndexForResults + Convert.ToInt32(e.VerticalChange);
                }
                e.Handled = true;
            }
            // Reset to 0 on every scroll event, whether or not the selection was moved.
            oldSelctedIndexForResults = 0;
        }
        private void dataGridResults_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Here the page flag is only used up; the results grid's selection is not moved.
            if ((e.VerticalChange != 0) && (isThisPageUPDown == true))
            {
                // this page up/down
                isThisPageUPDown = false;
                e.Handled = true;
            }
            oldSelctedIndexForResults = 0;
            // When rows do not expand dynamically, the grid height is recomputed on every scroll
            // change.
            if (settings.bExpandRowsDynamically == 0)
            {
                DataGridHeight_Resize();
            }
        }
		#region Nuendo Project
        private void nuendoProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only logs the changed property and the current project name.
            Utils.LogWrite(LogEventType.Information, "nuendoProject_PropertyChanged: " + e.PropertyName + "=" + nuendoProject.ProjectName);
        }
		#endregion
        private void ElveZo_Activated(object sender, EventArgs e)
        {
        }

        private void ElveZo_Initialized(object sender, EventArgs e)
        {
        }
        //set values in combo boxes on search panel
        private void InitialiseComboBoxValues()
        {
            // Every combo gets the same values, so an index found in cboSearch1 is valid for all
            // four.
            var searchCboValues = new string[] {"ALL", "description", "filename",
                                             "Description+Filename", "Desc+FName+Folder",
                                             "Desc+FName+Category", "Desc+FName+Directory",
                                             "Filename+Folder",  "Description+Keywords",
                                             "FName+Desc+Kwrds", "FName+Desc+Cat+Kwrds",
                                             "artist", "bit_depth", 
											 "BPM", "category", 
											 "CD_title", "channels",
                                             "coding_history", "comments",
                                             "composer", "copyright", 
											 "cue_number",
                                             "date_added", "designer", "directory", 
											 "episode",
                                             "folder", "frame_rate", "genre", 
											 "group",
                                             "index", "keywords", "length", 
											 "library", 
											 "location", "manufacturer","microphone", 
											 "mood",
                                             "notes", "original_date", "originator", 
											 "originator_ref", 
											 "orgination_time", "project_name", "publisher",
                                             "rating", "recordist", "sample_rate", 
											 "scene", 
											 "short_ID", "start", 
											 "style", "subcategory",
                                             "take", "tape", "timecode",
                                             "track_title", "type", "unique_ID" };
            foreach (string value in searchCboValues)
            {
                // "group" is left out in Lite mode, so later indexes shift down by one there.
                if(value.Equals("group") && IsLite == true)
                {
                    continue;
                }
                else
                {
                    // Underscores become spaces and each word gets a capital, e.g. "cd_title" to
                    // "CD Title" and "short_ID" to "Short ID"; names without spaces such as
                    // "Desc+FName+Folder" stay as they are.
                    var sConverted = ProperCase(value.Replace("_", " "));
                    cboSearch1.Items.Add(sConverted);
                    cboSearch2.Items.Add(sConverted);
                    cboSearch3.Items.Add(sConverted);
                    cboSearch4.Items.Add(sConverted);
                    // A null item follows "Filename" and "FName+Desc+Cat+Kwrds" in each combo;
                    // SetProgramControls skips these nulls when matching names.
                    if (sConverted == "Filename" || sConverted == "FName+Desc+Cat+Kwrds")
                    {
                        cboSearch1.Items.Add(null);
                        cboSearch2.Items.Add(null);
                        cboSearch3.Items.Add(null);
                        cboSearch4.Items.Add(null);
                    } 
                }
            }
        }

        //convert string to proper case
        private static string ProperCase(string s)
        {
            // Splits on single spaces only, so a double space gives an empty token that stays
            // empty.
            var tokens = s.Split(' ');
            for (int i = 0; i < tokens.Length; i++)
            {
                tokens[i] = UppercaseFirst(tokens[i]);
            }
            return string.Join(" ", tokens);
        }

        private static string UppercaseFirst(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // Only the exact lower-case word "cd" is fully upper-cased; other words get just their
            // first letter raised.
            if (s.Equals("cd"))
            {
                return s.ToUpper();
            }
            return char.ToUpper(s[0]) + s.Substring(1);
        }        

        //called on program start to set control values of the program
        public void SetProgramControls()
		{			
			//CPM path
			if (settings.strCPMDefaultPath == "")
			{
				lblCPMPath.Content = "(not set)";
			}
			else
			{
				lblCPMPath.Content = settings.strCPMDefaultPath;
			}
			lblCPMPath.ToolTip = settings.strCPMDefaultPath;

            // The transfer label is set only when a path exists, truncated to 40 characters for
            // display.
            if (settings.strTransferPath.Length > 0)
            {
                lblTransferPath.Content = Utils.TruncatePath(settings.strTransferPath, 40);
            }
            lblTransferPath.ToolTip = settings.strTransferPath;

			//wave editor1
			if (settings.strWaveEditor1 == "")
			{
                // With no editor set, Free edition shows a disabled note instead of "(not set)"; a
                // set editor shows only its file name.
                if (IsFreeEdition == true)
                {
                    lblWaveEditor3.Content = "(disabled in Free Version)";
                }
                else
                {
                    lblWaveEditor3.Content = "(not set)";
                }
			}
			else
			{
				lblWaveEditor3.Content = System.IO.Path.GetFileName(settings.strWaveEditor1);
			}
				
			//wave editor2
			if (settings.strWaveEditor2 == "")
			{
                if (IsFreeEdition == true)
                {
                    lblWaveEditor4.Content = "(disabled in Free Version)";
                }
                else
                {
                    lblWaveEditor4.Content = "(not set)";
                }
			}
            else
			{
				lblWaveEditor4.Content = System.IO.Path.GetFileName(settings.strWaveEditor2);
			}
				
            // Database Hot Swap Combo
            int iSelHotSwap = (-1);
            cmbDBHotSwap.Items.Clear();
            cmbDBHotSwap.ItemsSource = settings.MRUDatabases;
            cmbDBHotSwap.DisplayMemberPath = "Name";   
            for (int i = 0; i < settings.MRUDatabases.Count; i++)
            {
                if (settings.MRUDatabases[i].Path.ToLower().CompareTo(settings.strDatabase.ToLower()) == 0)
                {
                    iSelHotSwap = i;
                    break;
                }
            }
            // The flag is false only while the index is set here, so code that reads it can tell
            // this assignment apart from a user's choice.
            isRecallHotswapChanged = false;
            cmbDBHotSwap.SelectedIndex = (iSelHotSwap >= 0) ? iSelHotSwap : iSelHotSwap = 0;
            isRecallHotswapChanged = true;

            // A database string starting with "(S)" is a server database; its label is dimmed to
            // 0.7 opacity instead of showing a path.
            if (settings.strDatabase.StartsWith("(S)")) //in case of localhost
            {
                lblDBHotSwap.Content = "(S)erver Database";
                lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                lblDBHotSwap.Opacity = 0.7;
            }
            else
            {
                lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBHotSwap.ToolTip = settings.strDatabase;
                lblDBHotSwap.Opacity = 1;
            }

            // Database Location
            lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
            lblDBLocation.ToolTip = settings.strDatabase;

            string sPath = Environment.CurrentDirectory;
            if (!sPath.EndsWith(@"\"))
            {
                sPath = sPath + @"\";
            }

            //audio device - if we have no audio devices installed then select none
            int iSelDev = cmbAudioDevice.Items.Count > 1 ? 1 : 0;

            // Get Audio Device from settings
            for (int j = 0; j < cmbAudioDevice.Items.Count; j++)
            {
                if (cmbAudioDevice.Items[j].ToString().CompareTo(settings.strAudioDevice) == 0)
                {
                    iSelDev = j;
                }
            }
            cmbAudioDevice.SelectedIndex = iSelDev;

            //Get the search fields from setting

            int r = 0;
            int r2 = 0;
            int r3 = 0;
            int r4 = 0;
            for (int i = 0; i < cboSearch1.Items.Count; i++)
            {
                if (cboSearch1.Items[i] != null)
                {
                    if (cboSearch1.Items[i].ToString().CompareTo(settings.strSearch1Field) == 0)
                    {
                        r = i;
                    }
                    if (cboSearch1.Items[i].ToString().CompareTo(settings.strSearch2Field) == 0)
                    {
                        r2 = i;
                    }
                    if (cboSearch1.Items[i].ToString().CompareTo(settings.strSearch3Field) == 0)
                    {
                        r3 = i;
                    }
                    if (cboSearch1.Items[i].ToString().CompareTo(settings.strSearch4Field) == 0)
                    {
                        r4 = i;
                    }
                }
            }
            cboSearch1.SelectedIndex = r;
            cboSearch2.SelectedIndex = r2;
            cboSearch3.SelectedIndex = r3;
            cboSearch4.SelectedIndex = r4;
        }

		#region Menu / Control Events
		private void btnDatabaseLocation_Click(object sender, RoutedEventArgs e)
		{
			// Ctrl+click opens Explorer with the database file selected; a plain click opens a
			// database and then reports the change status as false.
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || (Keyboard.IsKeyDown(Key.RightCtrl)))
			{
				Process.Start("explorer.exe", string.Format("/select, \"{0}\"", settings.strDatabase));
			}
			else
			{
                this.OpenDatabase();
				this.NotifyDBChangeStatus(false);
            }
		}
        
        private void SelectTextOnFocus()
        {
            // Selects the whole text of whichever search box has focus, so typing replaces it.
            if (txtBoxSearch1.IsFocused)
            {
                txtBoxSearch1.SelectAll();
            }
            if(txtBoxSearch2.IsFocused)
            {
                txtBoxSearch2.SelectAll();
            }
            if(txtBoxSearch3.IsFocused)
            {
                txtBoxSearch3.SelectAll();
            }
            if(txtBoxSearch4.IsFocused)
            {
                txtBoxSearch4.SelectAll();
            }
        }
		#endregion
		
		#region Helpers
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            // Depth first: each child is tested, then its whole subtree, before the next sibling;
            // the first match is returned, or null when none is found.
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }
		#endregion
	}
}
