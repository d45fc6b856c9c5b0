/*
 * Runs the main window's startup and the cloud pack plumbing around it. Window_Loaded restores
 * control state from settings and reads the regional date format. It blacklists a VST plugin left
 * over from an unfinished scan, picks a licensing path from the executable name and the edition,
 * and closes the splash screen partway through. Two System.Timers.Timer fields hand control to
 * each other: the subscription check starts the internet ping when the connection drops, and the
 * ping restarts the subscription check once the connection is back. The pack helpers reach the
 * separate pack manager program by process start and ServerPipe messages, and they keep each
 * downloaded pack as an import named "CloudPack-" plus its SKU in dbc.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Threading;

using System.Xml;

using System.Windows.Interop;

using System.ServiceModel.Syndication;

using System.Globalization;

using Un4seen.Bass;

using System.Windows.Media.Animation;

using static ElveZo.LicenseManager;

using static ElveZo.MailJetService;
using System.Configuration;

using static ElveZo.Utils;



namespace ElveZo 
{
	public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
	{
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.LogWrite(LogEventType.Information, "WINDOW_LOADED! START>>>>>>>>");
			HideControls();

			// The free edition starts the email check without awaiting it, so loading goes on
			// while the returned task runs.
			if (IsFreeEdition)
			{
				MailJetService mailJetService = new MailJetService();
				var task = mailJetService.VerifyEmail(settings.strUserEmail);
			}

			// ClearCachedData drops cached regional data so that changed user settings are seen. A
			// new thread starts with the default culture rather than any culture set on this UI
			// thread, so its reading gives the user's own short date pattern.
			Thread.CurrentThread.CurrentCulture.ClearCachedData();
			Thread newThread = new Thread(new ParameterizedThreadStart((state) =>
			{
				CultureState cultureState = (CultureState)state;
				cultureState.Result = Thread.CurrentThread.CurrentCulture;
				return;
			}));
			CultureState data = new CultureState();

			newThread.Start(data);
			// Join blocks until the helper thread has written Result, so data.Result is set before
			// it is read below.
			newThread.Join();

			CultureInfo myCI = data.Result;
			cur_dateformat = myCI.DateTimeFormat.ShortDatePattern;

			string myDocPath = GetMyDocPath();
			string scanDirPath = myDocPath + "\\VSTScan";

			ClearToBeExecutedList();
			BindCommandsToWindow(this);

			SetProgramControls();

			splash.lblStatus.Content = "Initializing: Loading Settings...";
			// Boxes 1 and 2 use the bool constructor and boxes 3 and 4 the TextBox overload with
			// null. Only box 1 keeps its suggestion provider in a field.
			_searchAutoComplete1 = new AutoCompleteManager(txtBoxSearch1, false);
			_searchSuggestionProvider1 = new SearchBoxSuggestionProvider(settings, 1);
			_searchAutoComplete1.DataProvider = _searchSuggestionProvider1;
			_searchAutoComplete1.Asynchronous = true;

			_searchAutoComplete2 = new AutoCompleteManager(txtBoxSearch2, false);
			_searchAutoComplete2.DataProvider = new SearchBoxSuggestionProvider(settings, 2);
			_searchAutoComplete2.Asynchronous = true;

			_searchAutoComplete3 = new AutoCompleteManager(txtBoxSearch3, (TextBox)null);
			_searchAutoComplete3.DataProvider = new SearchBoxSuggestionProvider(settings, 3);
			_searchAutoComplete3.Asynchronous = true;

			_searchAutoComplete4 = new AutoCompleteManager(txtBoxSearch4, (TextBox)null);
			_searchAutoComplete4.DataProvider = new SearchBoxSuggestionProvider(settings, 4);
			_searchAutoComplete4.Asynchronous = true;
			
			// The BASS timer raises timerUpdate_Tick every _updateInterval. The counter is reset
			// before Start so the first tick sees zero.
			_updateTimer = new BASSTimer(_updateInterval);
			_updateTimer.Tick += new EventHandler(timerUpdate_Tick);
			_tickCounter = 0;
			_updateTimer.Start();

			Keyboard.Focus(txtBoxSearch1);
			nuendoProject.ProjectName = "";
			nuendoProject.PropertyChanged += new PropertyChangedEventHandler(nuendoProject_PropertyChanged);

			System.Windows.Forms.Application.EnableVisualStyles();

			// reload the settings for the widget settings
			settings.ReadSettingsPeekTreeExpanded();
			if (settings.treeLibraryExpanded)
			{
				treeCollections.IsExpanded = true;
			}
			else { treeCollections.IsExpanded = false; }

			ReadLibs();

			if (settings.treeGroupExpanded)
			{
				treeGroups.IsExpanded = true;
			}
			else { treeGroups.IsExpanded = false; }

			set_treeGroups_Count();

			if (settings.treeImportsExpanded)
			{
				treeImports.IsExpanded = true;
			}
			else { treeImports.IsExpanded = false; }
			set_treeImports_Count();

			if (settings.treePathsExpanded)
			{
				treePaths.IsExpanded = true;
			}
			else { treePaths.IsExpanded = false; }

			if (settings.treeHistoryExpanded)
			{
				treeHistory.IsExpanded = true;
			}
			else { treeHistory.IsExpanded = false; }

			if (settings.treeRecentSearchesExpanded)
			{
				treeRecentSearches.IsExpanded = true;
			}
			else { treeRecentSearches.IsExpanded = false; }

			if (settings.treeXfersExpanded)
			{
				treeXfers.IsExpanded = true;
			}
			else { treeXfers.IsExpanded = false; }

			if (settings.treeWwiseExpanded)
			{
				treeWwise.IsExpanded = true;
			}
			else { treeWwise.IsExpanded = false; }

			if (settings.treeFavoriteSearchesExpanded)
			{
				treeFavoriteSearches.IsExpanded = true;
			}
			else { treeFavoriteSearches.IsExpanded = false; }

			set_treeFavorite_Count();

			if (settings.bDriveMapping == true)
			{
				mnuDriveReMapping.IsChecked = true;
			}
			else { mnuDriveReMapping.IsChecked = false; }

			mnuAddUCSTagToFilename.IsChecked = settings.IsAddTagOnFrontOfFilenameForUCS;

			mnuBurnIntoMetadata.IsChecked = settings.IsBurnIntoMetadaForUCS;

			mnuHideIndexes.IsChecked = settings.hideRecordsWithIndexGt1;

			mnuRAM_DB.IsChecked = !settings.IsDisableInMemoryDB;

			// The saved search mode; the mode methods show only the boxes it reads.
			isAdvancedSearchMode = !settings.isAdvancedSearchMode;
			if (settings.isAdvancedSearchMode)
				AdvancedSearchMode();
			else
				SimpleSearchMode();

			// Maps the stored backup day to a combo index using integer division. For example,
			// nBackupDay 5 gives ((5-1)/2)-1 = 1, and 3 gives 0.
			cmbSelBackupDay.SelectedIndex = ((settings.nBackupDay -1) / 2) - 1;
			chkBackupDatabaseEnable.IsChecked = settings.EnableBackupDB == 1 ? true : false;



			txtServerIP.Text = settings.strServerIP;

			txtServerUser.Text = settings.strServerUser;

			txtServerPassword.Password = settings.strServerPass;

			chkServerEnable.IsChecked = settings.EnableServerDB == 1 ? true : false; ;
			// With the server database on, both flags hold their temporary values only while
			// ConnectAndBindDB runs. isSelSqlite is raised only when the hot swap selection does
			// not start with "(S)".
			if (chkServerEnable.IsChecked == true)
			{
				if (!cmbDBHotSwap.SelectedValue.ToString().StartsWith("(S)"))
					isSelSqlite = true;

				isRecallHotswapChanged = false;
				ConnectAndBindDB(1, settings.strServerIP, settings.strServerUser, settings.strServerPass,false); ;
				isRecallHotswapChanged = true;
				mnuUploadCurrentDatabase.Visibility = Visibility.Visible;
				isSelSqlite = false;
			}
			else
			{
				// FindResource throws when the storyboard resource is missing, and the empty catch
				// lets loading go on without the animation.
				try
				{
					Storyboard sb = (Storyboard)this.FindResource("BHServerIPHide");
					this.BeginStoryboard(sb);
				}
				catch { }

				mnuUploadCurrentDatabase.Visibility = Visibility.Collapsed;
			}


			// A first run of a paid edition shows the welcome animation and starts with the play,
			// shuffle, thesaurus and hide-index options off.
			if (settings.firstRun != 0 && !(IsFreeEdition))
			{ 
				try
				{
					Storyboard sb = (Storyboard)this.FindResource("BHShowWelcome");
					this.BeginStoryboard(sb);					
				}
				catch { }
				chkContinue.IsChecked = false;
				chkShuffle.IsChecked = false;
				chkThesaurus.IsChecked = false;

				mnuHideIndexes.IsChecked = false;
			}

			// process vst scan for crash here
			string scanFilePath = scanDirPath + "\\scanVst.txt";
			// A scanVst.txt present at startup means the last scan did not finish. Only its first
			// line, the plugin that was being scanned, is kept, and the file is deleted so the
			// same result is not handled twice.
			if (File.Exists(scanFilePath) == true)
			{
				using (System.IO.StreamReader file = new System.IO.StreamReader(scanFilePath))
				{
					string line;
					while ((line = file.ReadLine()) != null)
					{
						settings.VSTLastScanned = line.Trim();
						break;
					}
				} // End Using

				File.Delete(scanFilePath);
			}

			if (settings.VSTLastScanned.Length > 0)
			{
				// The dictionary gives duplicate-free lookups over the stored blacklist, so a
				// plugin already listed is not added again.
				Dictionary<string, string> blackListDict = new Dictionary<string, string>();
				for (int i = 0; i < settings.VSTBlackList.Count; i++)
				{
					if (!blackListDict.ContainsKey(settings.VSTBlackList[i]))
						blackListDict.Add(settings.VSTBlackList[i], settings.VSTBlackList[i]);
				}
				if (!blackListDict.ContainsKey(settings.VSTLastScanned))
				{
					string sLast = settings.VSTLastScanned;
					// The plugin is blacklisted and the setting is cleared before SaveSettings, so
					// the warning window opens only once for that crash.
					settings.VSTBlackList.Add(sLast);
					WindowVSTPaths winPath = new WindowVSTPaths(_SoundPlayer);
					winPath.Owner = this;
					winPath.Show(this);
					winPath.tabBlacklist.Focus();
					winPath.lblPaths.Content = "IMPORTANT!! This Plugin...\r\n" + settings.VSTLastScanned + "\r\ncrashed during the last scan and is now Blacklisted!!";
					settings.VSTLastScanned = "";
					SaveSettings();
				}
			}

			splash.lblStatus.Content = "Initializing: Finalizing...";

			dgdDetails.LoadingRow += dgdDetails_LoadingRow;
			dgdDetails.CellEditEnding += dgdDetails_CellEditEnding;
			dgdDetails.PreparingCellForEdit += dgdDetails_PreparingCellForEdit;
			dgdDetails.KeyUp += dgdDetails_KeyUp;

			// Here the autocomplete setting follows the menu's check state, not the other way
			// round.
			if (mnuAutoComplete.IsChecked)
				settings.autocomplete = true;
			else
				settings.autocomplete = false;

			// The user-defined details layout is used only when the settings ask for it and the
			// edition is Ultra. Otherwise the dynamic layout stays and its edit button is dimmed
			// to 0.4 opacity.
			if (settings.detailsFieldsViewType.Equals("defined") && IsUltra)
			{
				mnuDetailsDynamicDisplay.IsChecked = false;

				btnDetailsDisplayEdit.IsEnabled = true;
				btnDetailsDisplayEdit.Opacity = 1;
			}
			else
			{
				mnuDetailsUserDisplay.IsChecked = false;

				btnDetailsDisplayEdit.IsEnabled = false;
				btnDetailsDisplayEdit.Opacity = 0.4;
			}

			bindFieldsForOffLineRename();

			// The splash closes here, so status text written after this point is not shown.
			splash.Close();

			disabledImportIdList = new List<string>();
			disabledGroupList = new List<string>();
			fillTreeVSTPicker(settings.VSTPaths, settings.VSTPlugins);
			txtBoxVSTFilter.Text = "VST";

			// The window handle needed for Screen.FromHandle exists only once the window is
			// loaded. Primary and secondary screens each restore their own saved window state.
			if (this.IsLoaded)
			{
				System.Windows.Forms.Screen myScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
				UserPreferences userPreferences = new UserPreferences();
				if (myScreen.Primary)
				{
					this.WindowState = userPreferences.WindowState;
				}
				else
				{
					this.WindowState = userPreferences.WindowStateForSecondory;
				}
			}

			mnuDetailsAutoComplete.IsChecked = settings.IsDetailsAutoCompleteOn;

			mnuAutoKillKeyboard.IsChecked = settings.IsKillOnscreenKeyboard;


			if(!Directory.Exists(appDataTemp))
			{
				Directory.CreateDirectory(appDataTemp);
			}

			if (!Directory.Exists(appDataCloud))
			{
				Directory.CreateDirectory(appDataCloud);
			}

			// Get the application configuration file.
			System.Configuration.Configuration config =
			ConfigurationManager.OpenExeConfiguration(
			ConfigurationUserLevel.PerUserRoamingAndLocal);

			Utils.LogWrite(LogEventType.Information, string.Format("Configuration path={0}", config.FilePath));
			
			lstCueMarker = new List<CueMarker>();
			dgdMarker.CellEditEnding += windowMarkers.dgdMarker_CellEditEnding;
			dgdMarker.PreparingCellForEdit += windowMarkers.dgdMarker_PreparingCellForEdit;
			dgdMarker.MouseDoubleClick += windowMarkers.dgdMarker_MouseDoubleClick;

			// The splitter column and the left sidebar are sized from widths saved in settings.
			grdExplorer.ColumnDefinitions[1].Width = new GridLength(settings.spliterWidth);
			grdSubResults.ColumnDefinitions[0].Width = new GridLength(settings.LeftSidebarSize);

			cmbDBHotSwap_CreateContextMenu();
			cmbBrowserFavs_CreateContextMenu(true);
			// Every drive root fills the browser combo. The favourites are a comma-separated
			// setting, and empty entries are dropped.
			foreach (DriveInfo drive in DriveInfo.GetDrives())
				cmbBrowser.Items.Add(drive.Name);
			foreach (string place in settings.cmbBrowserFavs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				cmbBrowserFavs.Items.Add(place);
			browserFillTree();

			Utils.LogWrite(LogEventType.Information, "Window_Loaded:  HideaAllMenus");

			HideAllMenus();
			// Shows only the file name in the header, for example "Load (sounds.db)", with the
			// full path in the tooltip.
			mnuItemStartLoadDB.Header = "Load (" + Path.GetFileName(settings.strDatabase) + ")";
			mnuItemStartLoadDB.ToolTip = settings.strDatabase;

			lblWaveForm.Visibility = Visibility.Visible;
			lblWaveForm.Content = "Press any key to 'Load' last used Database";

			var scp = this.FindVisualChild<ScrollContentPresenter>(dataGridResults);
			// The handler is attached only when the results grid has a ScrollContentPresenter in
			// its visual tree.
			if (scp != null)
			{
				scp.RequestBringIntoView += new RequestBringIntoViewEventHandler(scp_RequestBringIntoView);
			}

			// Expand/Compress Rows Dynamically
			if (settings.bExpandRowsDynamically == 1)
			{
				mnuExpandRowsDynamically.IsChecked = true;
				mnuExpandRowsDynamically_Checked(null, null);
			} else
			{
				mnuExpandRowsDynamically_UnChecked(null, null);
				DataGridHeight_Resize();
			}
			mnuShowHeaderGrouping.IsChecked = settings.bShowHeaderGroup == 1;

			tabsMain.SelectedIndex = 4;
			tabsLeftSidebar.SelectedIndex = 0;

			Utils.LogWrite(LogEventType.Information, "Window_Loaded:  2");

			InitSubMenuForIndexesMenu();

			ChangeDataGridFont();

			Utils.LogWrite(LogEventType.Information, "Window_Loaded:  3");


			bool foundValidFlags = false;

			if (!IsFreeEdition)    { IsFreeEdition = false; }
			foundValidFlags = true;

			if (!foundValidFlags)
			{
				splash.Close();
			}



			if (foundValidFlags)
			{

				string sExeName = System.AppDomain.CurrentDomain.FriendlyName;


				// An executable name containing "-CM" selects the dongle-licensed path, the free
				// edition its own path, and anything else the device scan.
				if (sExeName.Contains("-CM"))
				{
					Utils.LogWrite(LogEventType.Information, "-CM Version Started>>>>>>> ");

					isCmTarget = true;

					isCmTarget = true;

					bRegistered = true;
					isActivated = true;
					bDemo = false;

					Utils.LogWrite(LogEventType.Information, "Boot-13.5");

					cmbDemoVersion.Visibility = Visibility.Hidden;
					CodeMeterCheck();

					int cmStats = 0; 
					// cmStats stays 0 unless the check object reports active, and then it takes
					// CpSystem. Zero or a missing WupiBH.dll disables features and quits.
					using (WUPI_Checks wUPI_Checks = new WUPI_Checks(-1)) { if (wUPI_Checks.IsActive) { cmStats = wUPI_Checks.CpSystem; } }
					if (cmStats == 0 || !(File.Exists("WupiBH.dll")))
					{
						DisableAppFeatures(true);
						ShowMessage(LogEventType.Error, "\r\nCodeMeter License Error:", "This -CM version is missing files or has been tampered with and will now quit!  You should reinstall ElveZo-CM.exe from the Full Installer to Repair it.", null);
						System.Media.SystemSounds.Beep.Play();
						quit(null, null);
					}

					// A cmStats of 512 selects the "CmStick" label, and any other nonzero value
					// the "Network" label.
					if (cmStats == 512)
					{
						btnRegister.Content = "CmStick";
						btnRegister.ToolTip = "Using License off a CmStick currretly";
					}
					else
					{
						btnRegister.Content = "Network";
						btnRegister.ToolTip = "Using Network License currretly";
					}

					SubscriptionCheck();

				}
				else if (IsFreeEdition)
				{

					Utils.LogWrite(LogEventType.Information, "Creator (Free) Version Started>>>>>>>  SUPPORT NOT AVAILABLE IN THIS EDITION! ");

					bRegistered = true;
					isActivated = true;

					IsUltra = false;
					IsLite = true;
					IsFreeEdition = true;

					lblSubscription1.Content = "Creator Edition";
					lblSubscription2.Content = "'Unlock' to get the... ";
					lblSubscription3.Content = "Premium Features.";
					btnRegister.Content = "Unlock";
					self.bAddonServer = false;
					SetVersionControls();

				}
				else
				{
					isCmTarget = false;
					Utils.LogWrite(LogEventType.Information, "USB SCAN BEGIN!!");
					DeviceScan(false);
					Utils.LogWrite(LogEventType.Information, "USB SCAN END!!");
				}
			}
			else
			{
				lblSubscription1.Content = "!!NOT FOR RELEASE!!";
				lblSubscription2.Content = "DEBUG VERSION!!";
				lblSubscription3.Content = "";
				btnRegister.Content = "DEBUG";
				TimeBomb();
				SetVersion("520");

				// Auto-login runs only when internet checks are not turned off by the custom
				// command and a connection test passes. The user must also have chosen to stay
				// signed in, the pack manager must not be running and an email must be stored.
				if (!CustomCmds("Launch: disableInternetChecks"))
					if (CheckForInternetConnection("bing.com") || CheckForInternetConnection("vendor.example"))
						if (settings.isKeepMeSignedIn && !IsRunningCPM )
							if (settings.strUserEmail.Length > 0)
							{
								BackgroundWorker slowResponseWorker = new BackgroundWorker();
								slowResponseWorker.DoWork += (ss, ee) =>
								{
									// The worker waits 500 ms off the UI thread and then opens the
									// login dialog through the dispatcher. Window_Loaded can
									// finish first, and the worker stays blocked until the dialog
									// closes.
									Thread.Sleep(500);
									Application.Current.Dispatcher.Invoke(() =>
									{
										Utils.LogWrite(LogEventType.Information, "Auto-Login Starting...");
										self.IsCPMAutoLaunch = true;
										self.IsStoreView = false;
										self.SKUForLaunchCPM = "";
										_loginWindow = new WindowLogin(self,false);
										_loginWindow.ShowDialog(this);
										Utils.LogWrite(LogEventType.Information, "Auto-Login Finished : " + IsLoggedinToWP.ToString());
									});
								};
								slowResponseWorker.RunWorkerAsync();

							}
			}


			Utils.LogWrite(LogEventType.Information, "Window_Loaded:  4");



			string s1 = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			s1 = s1.Substring(0, s1.Length - 2);
			string v = "";
			// The free edition wins over the Ultra and Lite flags when the label is chosen, and
			// "(Standard)" is left when none is set.
			if (IsFreeEdition)     { v = "Creator"; }
			else if (IsUltra)      { v = "Ultra"; }
			else if (IsLite)       { v = "Lite"; }
			else                   { v = "(Standard)"; }


			lblBuildNumber.Content = "ElveZo " + v + "  Build: " + s1;
			spectrumAnalyzer.RegisterSoundPlayer(_SoundPlayer);

			// Features are disabled only when all three hold: no valid license, no demo, and not
			// the free edition.
			if (!bIsLicenseValid && !bDemo && !IsFreeEdition)
			{
				DisableAppFeatures(false);
			}

			tabRack_MouseLeftButtonUp(null, null);

			// The free edition always schedules the same delayed login dialog, whatever the saved
			// sign-in settings.
			if (IsFreeEdition)
			{
				BackgroundWorker slowResponseWorker = new BackgroundWorker();
				slowResponseWorker.DoWork += (ss, ee) =>
				{
					Thread.Sleep(500);
						Application.Current.Dispatcher.Invoke(() =>
						{
							Utils.LogWrite(LogEventType.Information, "Auto-Login Starting...");
							self.IsCPMAutoLaunch = true;
							self.IsStoreView = false;
							self.SKUForLaunchCPM = "";
							_loginWindow = new WindowLogin(self,false);
							_loginWindow.ShowDialog(this);
							Utils.LogWrite(LogEventType.Information, "Auto-Login Finished : " + IsLoggedinToWP.ToString());
						});
				};
				slowResponseWorker.RunWorkerAsync();
			}

			Utils.LogWrite(LogEventType.Information, string.Format("Long paths support: {0}", Utils.isLongPathsSupported));

			Utils.LogWrite(LogEventType.Information, "WINDOW_LOADED END! >>>>>>>>>>>");
		}

		/// <summary>
		/// Launches the pack manager once when it is installed. First it deletes a master or newly
		/// downloaded database under 1 MiB (1048576 bytes) as corrupt, and then it calls LaunchCPM.
		/// The call comes from inside the try when neither file existed or one was deleted, and
		/// otherwise after it. If the file checks throw, bCPMDownload stays false and the launch
		/// after the catch still runs.
		/// </summary>
		public void AutoLaunchCPM() 
		{
			bool bCPMDownload = false;
			if (IsExistsCPM)
			{
				try
				{
					FileInfo fiFile = new FileInfo(_masterDBPath);
					FileInfo fiNewFile = new FileInfo(_masterNewDBPath);
					bool isFileCorrupted = false;
					if (File.Exists(_masterNewDBPath) && fiNewFile.Length < 1048576)
					{
						File.Delete(_masterNewDBPath);
						Utils.LogWrite(LogEventType.Information, "Boot-19 Delete Corrupted DownloadedCPM");
						isFileCorrupted = true;
					}
					if (File.Exists(_masterDBPath) && fiFile.Length < 1048576)
					{
						Utils.LogWrite(LogEventType.Information, "Boot-19 Delete Corrupt CPM");
						File.Delete(_masterDBPath);
						isFileCorrupted = true;
					}


					if (!fiFile.Exists && !fiNewFile.Exists || isFileCorrupted)
					{
						Utils.LogWrite(LogEventType.Information, "Boot-19A");
						LaunchCPM(IsCPMAutoLaunch, IsStoreView, SKUForLaunchCPM);
						bCPMDownload = true;
					}
				}
				catch (Exception) { }
				if (!bCPMDownload) { LaunchCPM(IsCPMAutoLaunch, IsStoreView, SKUForLaunchCPM); }
			}
		}

		/// <summary>
		/// Reads the news feed into notification_feed and adds its entries to stackNews through
		/// AddNewsItem. A "rssfeed" entry in settings.baseURLs replaces the built-in address, and
		/// the free edition reads its own feed. Any load or parse error is only logged, and the
		/// method returns null, so callers get the news through those side effects.
		/// </summary>
		private SyndicationFeed DownloadRSSFeed()
		{
			string rssLink = "https://downloads.example/RSS/Feed_PC.xml";
			if (settings.baseURLs.ContainsKey("rssfeed"))
			{
				rssLink = settings.baseURLs["rssfeed"] + "/RSS/ElveZo_PC.xml";
			}

			if (IsFreeEdition)
			{
				rssLink = "https://downloads.example/RSS/Creator/Creator_2023.01.xml";
				if (settings.baseURLs.ContainsKey("rssfeed"))
				{
					rssLink = settings.baseURLs["rssfeed"] + "/RSS/ElveZo_Creator.xml";
				}
			}


			try
			{
				Utils.LogWrite(LogEventType.Information, "Start Download News! >>>>>>>>>>>");

				XmlReaderSettings rss_settings = new XmlReaderSettings();
				// Ignore skips a DTD in the feed instead of throwing as Prohibit would, and no
				// external definitions are loaded.
				rss_settings.DtdProcessing = DtdProcessing.Ignore;
				using (var reader = XmlReader.Create(rssLink, rss_settings))
				{
					{
						notification_feed = SyndicationFeed.Load(reader);
						if (notification_feed != null)
						{
							Utils.LogWrite(LogEventType.Information, "News Download Completed! >>>>>>>>>>>");

							string sTitle = notification_feed.Title.Text;
							// A "kill:" title (5 characters) marks the free edition as switched
							// off and keeps the title and description for CreatorNAG. Paid
							// editions only strip the prefix. For example, "Kill: Closed" becomes
							// "Closed".
							if (sTitle.ToLower().StartsWith("kill:"))
							{
								sTitle = sTitle.Substring(5).Trim();
								if (IsFreeEdition)
								{
									isCreatorKilled = true;
									sCreatorKilledTitle = sTitle;
									sCreatorKilledDescription = notification_feed.Description.Text;
								}
							}
							else if (sTitle.ToLower().StartsWith("update:"))
							{
								// "update:" is 7 characters, so "Update: New build" shows as "New
								// build".
								sTitle = sTitle.Substring(7).Trim();
							}
							AddNewsItem(sTitle, notification_feed.Description.Text);

							foreach (var item in notification_feed.Items)
							{
								string sLink = "";
								// Only an item's first link is used. An item with plain text
								// content shows that text, otherwise its summary, and an item with
								// neither is skipped.
								if (item.Links.Count > 0)
								{
									sLink = item.Links[0].Uri.ToString();
								}
								if (item.Content != null && item.Content.Type == "text")
								{
									sTitle = item.Title.Text;
									if (sTitle.ToLower().StartsWith("update:"))
									{
										sTitle = sTitle.Substring(7).Trim();
									}
									AddNewsItem(sTitle, ((TextSyndicationContent)item.Content).Text, sLink);
								}
								else if (item.Summary != null)
								{
									sTitle = item.Title.Text;
									if (sTitle.ToLower().StartsWith("update:"))
									{
										sTitle = sTitle.Substring(7).Trim();
									}
									AddNewsItem(sTitle, item.Summary.Text, sLink);
								}
							}


						}
					}
				}
			}
			catch (Exception ex) {
				Utils.LogWrite(LogEventType.Error, "NewsDownloadCompleted: ERROR >>  " + ex.Message);
			}

			return null;

		}

		/// <summary>
		/// Shows the locked-feature dialog only in the free edition and only after a search has
		/// run. The player is paused while the modal dialog is open.
		/// </summary>
		private void IsFreeEditionMessage(string feature)
		{
			if (!(IsFreeEdition && bSearched))
				return;
			_SoundPlayer.Pause();
			WindowCreatorFeature windowCreatorFeature = new WindowCreatorFeature();
			windowCreatorFeature.feature = feature;
			windowCreatorFeature.ShowDialog(this);
		}

		/// <summary>
		/// Fills both preset lists, selects and then clears their first entry, and opens the rack
		/// tab. Lite returns at once. The selection handler is attached before SelectedIndex and
		/// UnselectAll, so both of those changes raise it.
		/// </summary>
		private void VSTRackInit()
		{
			if (IsLite)
				return;
			checkVSTPlugins();
			FillVSTPresetsList("");
			lstVstPreset.Foreground = System.Windows.Media.Brushes.White;
			lstVstPreset.SelectionChanged += new
			SelectionChangedEventHandler(lstBoxVstPreset_SelectionChanged);
			lstVstPreset.SelectedIndex = 0;
			lstVstPreset.UnselectAll();

			FillVSTMonPresetsList("");
			lstVstMonPreset.Foreground = System.Windows.Media.Brushes.White;
			lstVstMonPreset.SelectionChanged += new
			SelectionChangedEventHandler(lstBoxVstPreset_SelectionChanged);
			lstVstMonPreset.SelectedIndex = 0;
			lstVstMonPreset.UnselectAll();

			tabRack.IsSelected = true;
			ClearAllVST();

			tabVSTPresets.SelectedIndex = 0;
		}

		/// <summary>
		/// Appends a title and a description TextBlock to stackNews. An empty link gives plain
		/// title text.
		/// </summary>
		private void AddNewsItem(string title, string desc, string link = "")
		{
			TextBlock tbTitle = null;
			if (link == "")
			{
				tbTitle = new TextBlock()
				{
					Text = title,
					FontSize = 16,
					FontWeight = FontWeights.SemiBold,
					Foreground = new SolidColorBrush(Color.FromArgb(255, 226, 243, 245)),
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(6, 15, 0, 0)
				};
			}
			else
			{
				tbTitle = new TextBlock()
				{
					FontSize = 16,
					FontWeight = FontWeights.SemiBold,
					Foreground = new SolidColorBrush(Color.FromArgb(255, 226, 243, 245)),
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(6, 15, 0, 0)
				};

				// new Uri throws for a link that is not an absolute URI. Clicking the link hands
				// the address to Process.Start, so the shell's default handler opens it.
				System.Windows.Documents.Hyperlink hlLink = new System.Windows.Documents.Hyperlink()
				{
					NavigateUri = new Uri(link),
					Foreground = new SolidColorBrush(Color.FromArgb(255, 209, 216, 200))
				};
				hlLink.RequestNavigate += (s, e) =>
				{
					Process.Start(e.Uri.ToString());
				};
				hlLink.Inlines.Add(title);
				tbTitle.Inlines.Add(hlLink);

			}

			var tbDesc = new TextBlock()
			{
				Text = desc,
				FontSize = 14,
				FontWeight = FontWeights.Normal,
				Foreground = new SolidColorBrush(Color.FromArgb(255, 185, 194, 199)),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(14, 2, 30, 5)
			};

			stackNews.Children.Add(tbTitle);
			stackNews.Children.Add(tbDesc);
		}

		/// <summary>
		/// Checks the connection every 5 minutes until it returns. ping_count rises after each
		/// failed check, so the fifth failure finds it at 4 and stops the timer, about 25 minutes
		/// after the start. Then the app runs on the offline cloud key if CheckCloudOfflineKey
		/// accepts it, and quits if not.
		/// </summary>
		private void StartPingTimerForInternet()
		{
			int ping_count = 0;
			_ping_timer_for_internet = new System.Timers.Timer();
			_ping_timer_for_internet.AutoReset = true;
			_ping_timer_for_internet.Interval = 5*60*1000;	// 5 Mins retry = 4 tries = 20 Mins
			_ping_timer_for_internet.Elapsed += (s,e) => {
				IsInternetConnection = false;
				if (CheckForInternetConnection()) 
				{
					// Once the connection is back, this timer is disposed and subscription
					// checking starts again. "Internet Restored!" appears only if at least one
					// check had failed.
					_ping_timer_for_internet.Stop();
					_ping_timer_for_internet.Close();
					_ping_timer_for_internet = null;

					StartPingTimerForSubscriptionLicense();
					Application.Current.Dispatcher.Invoke(() => {
						if (ping_count > 0) { self.SetMark("Internet Restored!"); }
					});

				} else
				{
					// AutoReset already repeats the timer, and Start keeps it running for the next
					// try.
					_ping_timer_for_internet.Start();
					if (ping_count >= 4)
					{
						_ping_timer_for_internet.Stop();
						_ping_timer_for_internet.Close();
						_ping_timer_for_internet = null;
						if (!CheckCloudOfflineKey())
						{
							Application.Current.Dispatcher.Invoke(() => {
								Utils.LogWrite(LogEventType.Error, "Internet is Down for a long time : ElveZo was forced shut Down!");
								ShowMessage(LogEventType.Warning, "\r\nCloud Offline Certificate Expired:", "Your temporariy issued Offline Cloud.key Certificate has expired that was created the first time we could not validate your Cloud.key.  ElveZo needs to validate the Cloud.key with our License Servers periodically, but this has been failing for hours it seems.  Check your internet connection and try launching it again when that has been resolved. ElveZo will now be closed.", "");
								quit(null, null);
							});
						}
						else
						{
							Application.Current.Dispatcher.Invoke(() => {
								ShowMessage(LogEventType.Information, "\r\nCloud.key now in Offline Mode:", "Your Internet has been down quite sometime now so ElveZo is now running via a local Offline License Certificate.  You might want to investigate this problem soon before the next time the Cloud.key needs to check in to our License Servers.  ;-)", "");
							});
							return;
						}

					}
					Application.Current.Dispatcher.Invoke(() => {
						Utils.LogWrite(LogEventType.Error, "Internet is Down!  Ping ... (" + (++ping_count) + ")");
						self.SetMark("Internet is Down!  Ping ... (" + ping_count + ")");
					});
				}
			};
			_ping_timer_for_internet.Start();
		}
		/// <summary>
		/// Runs only for subscription licenses and checks every minute. A result of 1 keeps
		/// checking, 0 means the session was logged off remotely and quits. Any other result tests
		/// the connection and, when it is down, hands over to the internet ping timer, which starts
		/// this timer again after recovery.
		/// </summary>
		private void StartPingTimerForSubscriptionLicense()
		{
			if (IsSubscriptionLicense)
			{
				_ping_timer_for_sublicense = new System.Timers.Timer();
				_ping_timer_for_sublicense.AutoReset = true;
				_ping_timer_for_sublicense.Interval = 1*60*1000;	// 1 Mins
				_ping_timer_for_sublicense.Elapsed += (s, e) => {
					int nSubScriptionLicenseRes = CheckSubscriptionLicense();
					if (nSubScriptionLicenseRes == 1)
					{
						_ping_timer_for_sublicense.Start();
					}
					else if (nSubScriptionLicenseRes == 0)
					{
						StopPingTimerForSubscriptionLicense();
						Application.Current.Dispatcher.Invoke(() =>
						{
							ShowMessage(LogEventType.Information, "\r\nCloud License Server:", "Your current session was force logged off on the 'My Licenses Page'. ElveZo will now be closed.", "");
							quit(null, null);
						});
					}
					else
					{
						IsInternetConnection = false;
						if (CheckForInternetConnection()) 
						{
							_ping_timer_for_sublicense.Start();
						} else
						{
							StartPingTimerForInternet();
							StopPingTimerForSubscriptionLicense();
						}
					}
				};
				_ping_timer_for_sublicense.Start();
			}
		}


		#region Account and Cloud Pack Manager

		/// <summary>
		/// The install path of the Cloud Pack Manager program (beside ElveZo, in "CPM").
		/// </summary>
		public string GetCPMPath()
		{
			// The pack manager executable sits in a "CPM" folder under the application base
			// directory, named CPMProcessName plus ".exe".
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CPM", CPMProcessName + ".exe");
		}

		public bool ExistCPM()
		{
			return File.Exists(GetCPMPath());
		}

		/// <summary>
		/// True while the Cloud Pack Manager program runs.
		/// </summary>
		public bool IsRunningCPM
		{
			// GetProcessesByName takes the name without ".exe", so any running instance of that
			// name counts, whoever started it.
			get { return Process.GetProcessesByName(CPMProcessName).Length > 0; }
		}

		/// <summary>
		/// Starts the Cloud Pack Manager (or brings it up when it runs): autoLaunch starts it
		/// hidden, storeView opens its store, sku opens that pack.
		/// </summary>
		public void LaunchCPM(bool autoLaunch, bool storeView, string sku = "")
		{
			if (!ExistCPM())
			{
				ShowMessage(LogEventType.Information, "\r\nThe CloudPacks Engine doesn't look to be Installed!", "Please Re-Run the ElveZo Full Installer OR you grab the update it from the Main Downloads Page..\r\n\r\n", "Expected path: " + GetCPMPath());
				return;
			}
			// A running manager is never started twice. storeView sends the store request with the
			// SKU after ":::", a non-auto call asks it to become visible, and an auto launch while
			// it is running does nothing.
			if (IsRunningCPM)
			{
				if (ServerPipe != null)
				{
					if (storeView)
						ServerPipe.PushMessage(BH_LM_COMMAND.REQUEST_GOTO_STORE.ToString() + ":::" + sku);
					else if (!autoLaunch)
						ServerPipe.PushMessage(BH_LM_COMMAND.REQUEST_VISIBLE.ToString());
				}
				return;
			}
			// For example, an auto launch with SKU "ABC" for user USER gives: -pipe
			// "ElveZo_CPM_USER" -auto -sku "ABC". The pipe name is per user, and the free edition
			// adds -creator.
			string args = "-pipe \"ElveZo_CPM_" + Environment.UserName + "\"";
			if (autoLaunch) args += " -auto";
			if (storeView) args += " -store";
			if (!string.IsNullOrEmpty(sku)) args += " -sku \"" + sku + "\"";
			if (IsFreeEdition) args += " -creator";
			try
			{
				Process.Start(new ProcessStartInfo(GetCPMPath(), args) { WorkingDirectory = Path.GetDirectoryName(GetCPMPath()) });
				Utils.LogWrite(LogEventType.Information, "LaunchCPM " + args);
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "LaunchCPM: " + ex.Message);
			}
		}

		/// <summary>
		/// Queues a request for the Cloud Pack Manager; it is sent once the program runs
		/// (ComponentDispatcher_ThreadIdle).
		/// </summary>
		public void AddParamToLaunchQueueForCPM(CPMRequestParam param)
		{
			LaunchQueueForCPM.Enqueue(param);
		}

		public void SetCPMServerName(string server)
		{
			if (ServerPipe != null)
				ServerPipe.PushMessage(BH_LM_COMMAND.CHANGED_SERVER_NAME.ToString() + ":::" + server);
		}

		/// <summary>
		/// The Creator (Free) edition's welcome after a login, unless "Don't show again" was
		/// ticked; it quits the program when the edition was switched off.
		/// </summary>
		public void CreatorNAG()
		{
			// A switched-off free edition always shows the window, even if the user hid it.
			if (!IsFreeEdition || (settings.IsHiddenCreatorWindow == 1 && !isCreatorKilled))
				return;
			WindowCreatorWelcome welcome = new WindowCreatorWelcome();
			welcome.Owner = this;
			welcome.ShowDialog();
		}

		/// <summary>
		/// The "nonce" value of a login answer split at its commas ("key":"value" parts).
		/// </summary>
		public string GetNonceFromResponse(string[] responseLines)
		{
			foreach (string line in responseLines)
			{
				// Splits at the first colon, so a value that itself holds colons is kept whole.
				// The key match ignores case. For example, {"nonce":"abc" gives abc, and "" is
				// returned when no part has the key.
				int colon = line.IndexOf(':');
				if (colon < 0)
					continue;
				if (line.Substring(0, colon).Trim().Trim('"', '{', '}', ' ').Equals("nonce", StringComparison.OrdinalIgnoreCase))
					return line.Substring(colon + 1).Trim().Trim('"', '{', '}', ' ');
			}
			return "";
		}

		/// <summary>
		/// The database the Cloud Pack Manager keeps its packs in.
		/// </summary>
		public string GetCPMDatabasePath()
		{
			return Path.Combine(_masterCPMPath, "cpm.db");
		}

		/// <summary>
		/// The folder cloud packs are downloaded to: the one the Cloud Pack Manager stores, else
		/// the one set in ElveZo ("" when neither is set).
		/// </summary>
		public string GetCPMLocalPath()
		{
			string path = "";
			if (File.Exists(GetCPMDatabasePath()))
				path = dbc.GetDefaultPathForLocalize(GetCPMDatabasePath());
			if (string.IsNullOrEmpty(path))
				path = settings.strCPMDefaultPath;
			return path ?? "";
		}

		public void ReadCPMLocalPath()
		{
			// Writes the resolved folder back into settings, so the pack manager's folder replaces
			// the one set in the app.
			settings.strCPMDefaultPath = GetCPMLocalPath();
			lblCPMPath.Content = settings.strCPMDefaultPath == "" ? "(not set)" : settings.strCPMDefaultPath;
			lblCPMPath.ToolTip = settings.strCPMDefaultPath;
		}

		/// <summary>
		/// Asks for the cloud pack download folder. 1: set, 0: cancelled.
		/// </summary>
		public int SetCPMLocalPath()
		{
			Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
			dialog.Description = "Choose the 'Local CPM Path' for downloaded CloudPacks";
			// The dialog opens at the current folder only when that folder still exists.
			if (settings.strCPMDefaultPath != "" && Directory.Exists(settings.strCPMDefaultPath))
				dialog.SelectedPath = settings.strCPMDefaultPath;
			if (dialog.ShowDialog() != true)
				return 0;
			settings.strCPMDefaultPath = dialog.SelectedPath;
			settings.SaveWindowSettings();
			lblCPMPath.Content = settings.strCPMDefaultPath;
			lblCPMPath.ToolTip = settings.strCPMDefaultPath;
			// The pack manager learns the new folder only if the pipe is connected. The value is
			// always saved in settings first.
			if (ServerPipe != null)
				ServerPipe.PushMessage(BH_LM_COMMAND.CHANGED_LOCAL_PATH.ToString() + ":::" + settings.strCPMDefaultPath);
			return 1;
		}

		/// <summary>
		/// 0: the download folder is set and reachable; 1: not set (it can be set now); 2: set
		/// but its drive is missing.
		/// </summary>
		public int IsCPMPathMissing()
		{
			string path = GetCPMLocalPath();
			if (path == "")
				return 1;
			return Directory.Exists(path) ? 0 : 2;
		}

		/// <summary>
		/// Whether a paid pack bought on purchasedDate may still be streamed (14 days, or the
		/// length the service reports). An empty date (free pack) streams while logged in.
		/// </summary>
		public STREAMABLE_STATE CheckStreamableForCP(string purchasedDate)
		{
			if (string.IsNullOrEmpty(purchasedDate))
				return IsLoggedinToWP ? STREAMABLE_STATE.STREAMABLE_TILL : STREAMABLE_STATE.EXPIRED;
			DateTime purchased;
			// DateTime.TryParse reads the date with the current culture, and an unreadable date
			// counts as expired.
			if (!DateTime.TryParse(purchasedDate, out purchased))
				return STREAMABLE_STATE.EXPIRED;
			// The limit is inclusive. With StreamingLength 0 the limit is 14 days, so a pack
			// bought 10 days ago is streamable and one bought 15 days ago has expired.
			int maxDays = GeoLocationService.StreamingLength != 0 ? GeoLocationService.StreamingLength : 14;
			return DateTime.Now <= purchased.AddDays(maxDays) ? STREAMABLE_STATE.STREAMABLE_TILL : STREAMABLE_STATE.EXPIRED;
		}

		/// <summary>
		/// A downloaded pack whose folder is gone: the user may point to its new folder, which is
		/// stored with the pack. True when the folder was found.
		/// </summary>
		public bool ResolveMissingLocationForCPItem(TreeItemCloud item)
		{
			Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
			dialog.Description = "Where is the CloudPack '" + item.SKU + "' now?";
			if (dialog.ShowDialog() != true || !Directory.Exists(dialog.SelectedPath))
				return false;
			int id;
			if (!int.TryParse(item.Id, out id))
				return false;
			// Stores "folder,SKU", plus ",Company,PurchasedDate" when either is set. This is the
			// same comma layout RefreshCPDatabase writes.
			string folderPath = dialog.SelectedPath + "," + item.SKU;
			if (item.Company != "" || item.PurchasedDate != "")
				folderPath += "," + item.Company + "," + item.PurchasedDate;
			dbc.UpdateFolderPathOfImportTableByID(id, folderPath);
			// Record paths under the old download folder are rewritten to the chosen folder before
			// the pack tree is reloaded.
			if (item.DownloadPath != "")
				dbc.ReplaceInFolderColumn(item.DownloadPath, dialog.SelectedPath, false);
			ReadCloudPacks(false);
			return true;
		}

		/// <summary>
		/// Tells the Cloud Pack Manager that a pack's database was removed (0) or added (1).
		/// </summary>
		public void NotifyChangedDBInBH(string packName, int state)
		{
			if (ServerPipe == null)
				return;
			BH_LM_COMMAND cmd = state == 0 ? BH_LM_COMMAND.RESPONSE_REMOVEDDBINBH : BH_LM_COMMAND.RESPONSE_ADDEDDBINBH;
			ServerPipe.PushMessage(cmd.ToString() + ":::" + packName);
		}

		/// <summary>
		/// Imports the pack's database again (its records are replaced).
		/// </summary>
		public void RefreshCPDatabase(string SKU, string sku, string downloadPath, string company, string purchasedDate, bool flag)
		{
			// SKU names the import ("CloudPack-"+SKU), while sku names the database file and is
			// passed to CreateImportFromDB. The old import and its records are deleted before the
			// new import, so records are not doubled.
			string packDb = Path.Combine(downloadPath, sku + ".db");
			if (!File.Exists(packDb))
			{
				SetMark("CloudPack database missing: " + packDb);
				return;
			}
			int oldId = dbc.GetImportIDFromName("CloudPack-" + SKU);
			if (oldId > 0)
				dbc.DeleteImportWithRecords(oldId.ToString());
			string folderPath = downloadPath + "," + SKU + "," + company + "," + purchasedDate;
			int added = dbc.CreateImportFromDB(packDb, "CloudPack-" + SKU, true, company, sku, "", folderPath);
			Utils.LogWrite(LogEventType.Information, "RefreshCPDatabase " + SKU + ": " + added);
			if (flag)
				NotifyChangedDBInBH(SKU, 1);
		}

		/// <summary>
		/// Dims or undims the results of a pack (kept in the pack's import row).
		/// </summary>
		public void SetDimmedForCPItem(string sku, bool dimmed)
		{
			int id = dbc.GetImportIDFromName("CloudPack-" + sku);
			if (id <= 0)
				return;
			// The dim flag is saved on the import row and mirrored in dimmedRecords without
			// duplicates. It is also set on rows already loaded in _SoundDataTable.
			dbc.updateHideMe(id.ToString(), dimmed ? 1 : 0);
			string ids = dbc.GetFileIds(id.ToString());
			foreach (string soundId in ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (dimmed)
				{
					if (!dimmedRecords.Contains(soundId)) dimmedRecords.Add(soundId);
				}
				else
					dimmedRecords.Remove(soundId);
			}
			foreach (System.Data.DataRow row in _SoundDataTable.Rows)
			{
				// Wrapping both sides in commas matches whole ids only. For example, with ids
				// "3,14", row id 4 checks ",4," against ",3,14," and does not match.
				if (ids.Length > 0 && ("," + ids + ",").Contains("," + Convert.ToString(row["id"]) + ","))
					row["isdimmed"] = dimmed ? 1 : 0;
			}
		}

		/// <summary>
		/// After a login or logout: every pack item shows whether it may be played.
		/// </summary>
		public void RefreshDimmedStatusOfCPItem()
		{
			foreach (object o in treeCloud.Items)
			{
				TreeItemCloud item = o as TreeItemCloud;
				if (item == null)
					continue;
				// An item stays usable when logged in, or when the pack has a download folder and
				// can be played locally.
				item.IsEnabled = IsLoggedinToWP || item.DownloadPath != "";
			}
		}

		/// <summary>
		/// The web address of the cloud packs (settings "cloudpacks" entry).
		/// </summary>
		public string GetCloudPacksUrl()
		{
			string url = GetCloudPacksUrlWithoutCode();
			// The login nonce is escaped before it is appended as the code query parameter, and an
			// empty nonce gives the plain address.
			if (cp_login_nonce != "")
				url += "?code=" + Uri.EscapeDataString(cp_login_nonce);
			return url;
		}

		public string GetCloudPacksUrlWithoutCode()
		{
			string url = "https://www.vendor.example/cloudpacks";
			if (settings.baseURLs.ContainsKey("cloudpacks"))
				url = settings.baseURLs["cloudpacks"];
			// The trailing slash is trimmed so the "?code=" suffix follows the path directly.
			return url.TrimEnd('/');
		}

		#endregion Account and Cloud Pack Manager

    }
}
