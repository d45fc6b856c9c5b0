/*
 * Decides at startup how far the program may run under its licence, and shows the result on three
 * subscription labels. DeviceScan opens the scan dialog and then branches on bIsLicenseValid. With
 * a valid licence it runs SubscriptionCheck, which reads the CM licence through WUPI_Checks or
 * else works from sSubscriptionEnd, the cloud offline certificate or the build date that
 * GetBuildDate takes from the executable's PE header. Without a valid licence, a demo goes to
 * TimeBomb instead. Failing paths call DisableAppFeatures and open WindowActivate modally, while
 * setLicenseIsValid turns features back on. A WMI watcher reruns DeviceScan when a USB device is
 * removed, a one-minute timer watches the offline certificate's deadline, and a kill list in the
 * temp folder can revoke the licence by ticket number or MAC address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.ServiceModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ElveZo
{
	public partial class WindowMain : Window
	{
		/// <summary>
		/// Fills the three subscription labels and sets IsMaintenanceExpired, and on some paths
		/// bIsLicenseValid, from the licence dates. CM targets take the first branch and return
		/// from it. Other licences fall into one of three cases, tested in order: cloud offline
		/// certificate, terminal (subscription) licence, or perpetual licence with a maintenance
		/// period. Any exception ends the check through ShowError, leaving the labels and flags as
		/// far as they got.
		/// </summary>
		private void SubscriptionCheck()
		{
			Utils.LogWrite(LogEventType.Information, "SubscriptionCheck: Initializing.......");
			try
			{
				// Hidden first; only the too-new and maintenance-expired paths below make the
				// extend panel visible again.
				stackExtend.Visibility = Visibility.Collapsed;
				if (isCmTarget)
				{
					splash.lblStatus.Content = "Initializing: CM Subscription Check...";
					Utils.LogWrite(LogEventType.Information, "CM Subscription Check: 0");
					// Both stay at default(DateTime) unless WUPI_Checks reports an active licence.
					DateTime maintenancePeriodEnd = default(DateTime);
					DateTime expdate = default(DateTime);
					// The using block disposes the check object as soon as the two dates have been
					// copied out.
					using (WUPI_Checks wUPI_Checks = new WUPI_Checks(-1))
					{
						if (wUPI_Checks.IsActive)
						{
							maintenancePeriodEnd = wUPI_Checks.MaintenancePeriodEnd;
							expdate = wUPI_Checks.Expirationdate;
						}
					}
					// 2000-01-01 is the marker the licence dates are compared against. An expiry
					// other than it takes the time-limited branch; otherwise a maintenance end
					// other than it takes the perpetual branch.
					DateTime dateTime = new DateTime(2000, 1, 1);
					if (expdate != dateTime)
					{
						Utils.LogWrite(LogEventType.Information, "CM Subscription: Terminal!");
						// Math.Abs makes the count positive on both sides of the date: 30 days
						// before expiry and 30 days after both show 30.
						int num = Math.Abs(DateTime.Now.Subtract(expdate).Days);
						lblSubscription1.Content = "Subscription License";
						lblSubscription2.Content = "Expiration: " + expdate.ToShortDateString();
						lblSubscription3.Content = "Days Remaining: " + num;
					}
					else
					{
						Utils.LogWrite(LogEventType.Information, "Subscription: Getting CM Maintenance Period from License");
						Utils.LogWrite(LogEventType.Information, "wupi.MaintenancePeriodEnd: " + maintenancePeriodEnd.ToString());
						if (maintenancePeriodEnd != dateTime)
						{
							// The build date is the linker timestamp of this executable, so a
							// build newer than the maintenance end is a version released after
							// updates stopped being covered.
							DateTime buildDate = GetBuildDate(Assembly.GetExecutingAssembly());
							Utils.LogWrite(LogEventType.Information, "Build Date: " + buildDate.ToShortDateString());
							Utils.LogWrite(LogEventType.Information, "maintenancePeriodEnd: " + maintenancePeriodEnd.ToShortDateString());
							// For example, a build made two months after the maintenance end
							// disables features and opens WindowActivate with both dates.
							// Execution then carries on into the date test below either way.
							if (buildDate > maintenancePeriodEnd)
							{
								DisableAppFeatures(false);
								Utils.LogWrite(LogEventType.Information, "Maintenance Period Expired! and Version of ElveZo is too New!");
								lblSubscription1.Content = "License Too Old!!";
								lblSubscription2.Content = "Use an Older BH Version";
								lblSubscription3.Content = "OR 'Extend' the M.P.";
								stackExtend.Visibility = Visibility.Visible;
								// The two string fields are set before ShowDialog because the
								// modal dialog blocks this method until the user closes it.
								WindowActivate windowActivate = new WindowActivate(5, true, ref settings);
								windowActivate.maintenancePeriodEnd = maintenancePeriodEnd.ToShortDateString();
								windowActivate.dateCreated = buildDate.ToShortDateString();
								windowActivate.ShowDialog();
								bIsLicenseValid = false;
							}
							// Past the maintenance end the licence is kept as perpetual but
							// IsMaintenanceExpired is set. Both branches return, so the END log
							// line below runs only on the other paths.
							if (maintenancePeriodEnd < DateTime.Now)
							{
								lblSubscription1.Content = "Perpetual License";
								lblSubscription2.Visibility = Visibility.Collapsed;
								lblSubscription3.Visibility = Visibility.Collapsed;
								stackExtend.Visibility = Visibility.Visible;
								Utils.LogWrite(LogEventType.Information, "CM Upgrade Protection Expired! & Updates No Longer Possible!");
								IsMaintenanceExpired = true;
								bIsLicenseValid = true;
								return;
							}
							else
							{
								lblSubscription1.Content = "Perpetual License";
								lblSubscription2.Content = "Updates Active until";
								lblSubscription3.Content = maintenancePeriodEnd.ToShortDateString();
								bIsLicenseValid = true;
								stackExtend.Visibility = Visibility.Collapsed;
								Utils.LogWrite(LogEventType.Information, "CM M.P. Still Active!");
								return;
							}
						}
						else
						{
							// With neither date set, 3333 sends ShowSubscriptionMessage into its
							// maintenance-ended path, which disables the main lists and opens
							// WindowActivate.
							ShowSubscriptionMessage(3333);
						}
					}
					Utils.LogWrite(LogEventType.Information, "CM Subscription Check: END.......");
					return;
				}
				splash.lblStatus.Content = "Initializing: Subscription Check...";
				Utils.LogWrite(LogEventType.Information, "Subscription Check: Initializing.......");
				DateTime buildDate2 = GetBuildDate(Assembly.GetExecutingAssembly());
				// The date tests below all use this copy of sSubscriptionEnd.
				DateTime dateTime2 = sSubscriptionEnd;
				Utils.LogWrite(LogEventType.Information, "Build Date: " + buildDate2.ToShortDateString());
				Utils.LogWrite(LogEventType.Information, "Expiration Date: " + dateTime2.ToShortDateString());
				Utils.LogWrite(LogEventType.Information, "sSubscriptionEnd (withoutgetCorrectDate) " + sSubscriptionEnd.ToShortDateString());
				if (IsCloudOfflineKey)
				{
					// grace_period_started is treated as the certificate's deadline, as the
					// watchdog also does, so the span is positive while time remains. A string
					// that does not convert throws and ends in the catch below.
					DateTime dateTime3 = Convert.ToDateTime(CloudOfflineKeyManager.Instance.grace_period_started);
					TimeSpan timeSpan = dateTime3.Subtract(DateTime.Now);
					lblSubscription1.Content = "License Server CheckIn Failed";
					lblSubscription2.Content = "Using Offline Certificate";
					// Hours are shown as Days*24+Hours, then the minutes after a dot: 1 day 3
					// hours 5 minutes reads "27.5 hours".
					lblSubscription3.Content = "Cert. Expires: " + (timeSpan.Days * 24 + timeSpan.Hours) + "." + timeSpan.Minutes.ToString() + " hours";
					// Any negative part means the deadline has passed, so the warning is shown and
					// the program quits. Otherwise a milder warning appears only when
					// IsInternetConnection is set.
					if (timeSpan.Days < 0 || timeSpan.Hours < 0 || timeSpan.Minutes < 0)
					{
						ShowMessage(LogEventType.Warning, "\r\nCloud License Offline:", "We have not been able to connect to our Licenses Servers for an extended period of time that CloudBased licenses need to operate.  Make sure your Internet is working and try launching ElveZo again.\r\n\r\nIf your Internet seems to be fine, contact ElveZo Support and supply your Debug.log file to Investigate this issue further.\r\n\r\n~Documents\\ElveZo 5.x\\Debug.log", "");
						self.quit(null, null);
					}
					else if (IsInternetConnection)
					{
						ShowMessage(LogEventType.Warning, "\r\nCloud License Offline:", "We can't connect to our License Servers currently to validate your Cloud.key.\r\n\r\nIf the problem occurs for more than 4 more hours, contact ElveZo Support.", "");
					}
				}
				else if (bTerminal)
				{
					// Uses the same absolute day count as the CM branch. It is replaced by -1 once
					// the end date lies before today, so that ShowSubscriptionMessage takes its
					// expired path.
					int num2 = Math.Abs(DateTime.Now.Subtract(dateTime2).Days);
					lblSubscription1.Content = "Subscription License";
					lblSubscription2.Content = "Expiration: " + dateTime2.ToShortDateString();
					lblSubscription3.Content = "Days Remaining: " + num2;
					DateTime today = DateTime.Today;
					if (dateTime2 < today)
					{
						num2 = -1;
					}
					ShowSubscriptionMessage(num2);
				}
				else
				{
					Utils.LogWrite(LogEventType.Information, "Get Maintenance : Starting....");
					Utils.LogWrite(LogEventType.Information, "Get Maintenance (dateCreated|expdate) : (" + buildDate2.ToShortDateString() + "|" + dateTime2.ToShortDateString() + ")");
					Utils.LogWrite(LogEventType.Information, "Get Maintenance : 01 >>> subscriptionend=" + sSubscriptionEnd.ToShortDateString());
					Utils.LogWrite(LogEventType.Information, "Get Maintenance : 02 >>> subscriptionend=" + sSubscriptionEnd.ToShortDateString());
					// A build newer than the maintenance end disables features and opens
					// WindowActivate. This path then beeps and goes on to the date test without
					// touching bIsLicenseValid.
					if (buildDate2 > dateTime2)
					{
						Utils.LogWrite(LogEventType.Information, "Get Maintenance : 03 >>> ");
						DisableAppFeatures(false);
						Utils.LogWrite(LogEventType.Information, "Maintenance Period Expired! and Version of ElveZo is too New!");
						lblSubscription1.Content = "License Too Old!";
						lblSubscription2.Content = "Use an Older BH Version";
						lblSubscription3.Content = "OR 'Extend' the M.P.";
						Utils.LogWrite(LogEventType.Information, "Get Maintenance : 04 >>> ");
						WindowActivate windowActivate2 = new WindowActivate(5, true, ref settings);
						windowActivate2.maintenancePeriodEnd = dateTime2.ToShortDateString();
						windowActivate2.dateCreated = buildDate2.ToShortDateString();
						windowActivate2.ShowDialog();
						SystemSounds.Beep.Play();
						stackExtend.Visibility = Visibility.Visible;
						Utils.LogWrite(LogEventType.Information, "Get Maintenance : 05 >>> ");
					}
					Utils.LogWrite(LogEventType.Information, "Get Maintenance : 06 >>> ");
					// The perpetual label is shown in both cases. Only past the end date are the
					// two date labels hidden, IsMaintenanceExpired set and the extend panel shown.
					if (dateTime2 < DateTime.Now)
					{
						Utils.LogWrite(LogEventType.Information, "Get Maintenance : 07 >>> ");
						lblSubscription1.Content = "Perpetual License";
						lblSubscription2.Visibility = Visibility.Collapsed;
						lblSubscription3.Visibility = Visibility.Collapsed;
						Utils.LogWrite(LogEventType.Information, "Get Maintenance : 08 >>> ");
						Utils.LogWrite(LogEventType.Information, "Upgrade Protection Expired! & Updates No Longer Possible!");
						IsMaintenanceExpired = true;
						stackExtend.Visibility = Visibility.Visible;
					}
					else
					{
						Utils.LogWrite(LogEventType.Information, "Get Maintenance : 09 >>> ");
						lblSubscription1.Content = "Perpetual License";
						lblSubscription2.Content = "Updates Active until";
						lblSubscription3.Content = dateTime2.ToShortDateString();
						Utils.LogWrite(LogEventType.Information, "Maintenance Period Active and Ends: " + sSubscriptionEnd.ToString());
						stackExtend.Visibility = Visibility.Collapsed;
					}
					Utils.LogWrite(LogEventType.Information, "Get Maintenance : Finished!!! ");
				}
				Utils.LogWrite(LogEventType.Information, "Subscription Check: End.....");
			}
			catch (Exception ex)
			{
				ShowError("Subscription Check: ", ex.Message);
			}
		}

		/// <summary>
		/// Reads the first 2048 bytes of the assembly file and takes the PE linker timestamp.
		/// Offset 60 holds the offset of the PE header. Eight bytes past that offset, after the
		/// 4-byte signature, the machine field and the section count, lies TimeDateStamp: seconds
		/// since the Unix epoch, in UTC.
		/// </summary>
		public DateTime GetBuildDate(Assembly assembly)
		{
			string location = assembly.Location;
			byte[] array = new byte[2048];
			Stream stream = null;
			try
			{
				stream = new FileStream(location, FileMode.Open, FileAccess.Read);
				// The PE header must lie within these 2048 bytes, or the index reads below throw.
				stream.Read(array, 0, 2048);
			}
			finally
			{
				stream?.Close();
			}
			int startIndex = BitConverter.ToInt32(array, 60);
			int num2 = BitConverter.ToInt32(array, startIndex + 8);
			DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0);
			dateTime = dateTime.AddSeconds((double)num2);
			// Converts to local time by the Hours part of the offset only: at UTC+2 a 10:00 UTC
			// stamp becomes 12:00.
			return dateTime.AddHours((double)TimeZone.CurrentTimeZone.GetUtcOffset(dateTime).Hours);
		}

		/// <summary>
		/// Acts on two cases. 3333 comes from the CM check when no maintenance date is set; any
		/// negative value comes from an expired terminal licence. Other values change nothing. Both
		/// cases first open the licence manager when every one of several licences is neither
		/// Active nor status 0.
		/// </summary>
		private void ShowSubscriptionMessage(int days)
		{
			if (days == 3333)
			{
				SystemSounds.Beep.Play();
				lblSubscription1.Content = "Perpetual License";
				lblSubscription2.Content = "Maintenance has Ended!";
				lblSubscription3.Content = sSubscriptionEnd;
				// Counts licences whose status is neither Active nor 0. The manager opens only
				// when all licences match and there are at least two, so a single licence never
				// triggers it.
				IEnumerable<License> source = LicenseManager.Instance.Licenses.Where((License x) => x.LicenseStatus != LICENSE_STATUS.Active && x.LicenseStatus != 0);
				if (source.Count() == LicenseManager.Instance.Licenses.Count && LicenseManager.Instance.Licenses.Count > 1)
				{
					showLicenseManager();
				}
				// The main lists and the left expander are disabled directly here, not through
				// DisableAppFeatures.
				dgdDetails.IsEnabled = false;
				dataGridResults.IsEnabled = false;
				dgdBrowser.IsEnabled = false;
				expLeft.IsEnabled = false;
				SystemSounds.Beep.Play();
				WindowActivate windowActivate = new WindowActivate(5, true, ref settings);
				windowActivate.ShowDialog();
			}
			if (days < 0)
			{
				IEnumerable<License> source2 = LicenseManager.Instance.Licenses.Where((License x) => x.LicenseStatus != LICENSE_STATUS.Active && x.LicenseStatus != 0);
				if (source2.Count() == LicenseManager.Instance.Licenses.Count && LicenseManager.Instance.Licenses.Count > 1)
				{
					showLicenseManager();
				}
				// true is passed here, as for an expired trial in TimeBomb, while the
				// too-new-build paths pass false.
				DisableAppFeatures(true);
			}
		}

		/// <summary>
		/// Maps an edition code to IsUltra/IsLite and the build label. "0" counts as empty, an
		/// empty code is filled from the current flags (Ultra gives 520, Lite gives 500, otherwise
		/// 510), and "666" leaves everything untouched. Any code other than 520 or 510 ends up as
		/// Lite.
		/// </summary>
		public void SetVersion(string sVersion)
		{
			if (sVersion == "0")
			{
				sVersion = "";
			}
			if (!(sVersion == "666"))
			{
				if (sVersion == "" && IsUltra)
				{
					sVersion = "520";
				}
				if (sVersion == "" && IsLite)
				{
					sVersion = "500";
				}
				if (sVersion == "" && !IsLite && !IsUltra)
				{
					sVersion = "510";
				}
				Utils.LogWrite(LogEventType.Information, $"SetVersion Start: {sVersion}");
				string text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				text = text.Substring(0, text.Length - 2);
				string text2 = "";
				if (sVersion == "520")
				{
					IsUltra = true;
					IsLite = false;
					text2 = " Ultra";
				}
				else if (sVersion == "510")
				{
					IsUltra = false;
					IsLite = false;
				}
				else
				{
					IsUltra = false;
					IsLite = true;
					text2 = " Lite";
				}
				lblStartVersion.Content = "build: " + text + text2;
				SetVersionControls();
			}
		}

		/// <summary>
		/// Returns true when any line of CustomCmds.txt contains command as a substring. The
		/// all-users file under CommonApplicationData wins over the per-user copy under
		/// ApplicationData. A missing file or a read error returns false.
		/// </summary>
		private bool CustomCmds(string command)
		{
			string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			folderPath = folderPath.Replace("Temp", "");
			string text = folderPath + "\\ElveZo Inc\\ElveZo\\CustomCmds.txt";
			string folderPath2 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			folderPath2 += "\\ElveZo\\CustomCmds.txt";
			if (File.Exists(folderPath2))
			{
				text = folderPath2;
			}
			if (!File.Exists(text))
			{
				return false;
			}
			try
			{
				StreamReader streamReader = new StreamReader(text);
				string text2;
				while ((text2 = streamReader.ReadLine()) != null)
				{
					if (text2.Contains(command))
					{
						streamReader.Close();
						Utils.LogWrite(LogEventType.Information, "Custom Command Found: " + command);
						return true;
					}
				}
				streamReader.Close();
			}
			catch
			{
				return false;
			}
			return false;
		}

		/// <summary>
		/// Puts the main window into its starting state. It hides panels, menus, markers and
		/// edition labels, dims the transport and cache controls, clears the time display and
		/// rename output, and restores the expanders from settings.
		/// </summary>
		private void HideControls()
		{
			lblFreeEdition.Visibility = Visibility.Hidden;
			freeDBInfo.Visibility = Visibility.Hidden;
			btnFreeDBInfo.Visibility = Visibility.Hidden;
			stackExtend.Visibility = Visibility.Collapsed;
			btnCPMBuyNow.Visibility = Visibility.Hidden;
			self.rctFade.Visibility = Visibility.Hidden;
			grdPeeKTreeSettings.Visibility = Visibility.Hidden;
			grdUCSSettings.Visibility = Visibility.Hidden;
			rctProcessEnabled.Visibility = Visibility.Hidden;
			rctRenameEnabled.Visibility = Visibility.Hidden;
			grdImport.Visibility = Visibility.Hidden;
			grdCommandBar.Visibility = Visibility.Hidden;
			grdTransport.Opacity = 0.4;
			lblMarker.Visibility = Visibility.Hidden;
			grdPeekTree.Visibility = Visibility.Hidden;
			txtTimeDisplay.Text = "00:00.00";
			lblReWire.Visibility = Visibility.Hidden;
			selectionRange.Visibility = Visibility.Hidden;
			HideMarkers();
			grdVSTPicker.Visibility = Visibility.Hidden;
			// The thesaurus list stays visible when its checkbox is on.
			if (!chkThesaurus.IsChecked.Value)
			{
				lbThesaurus.Visibility = Visibility.Hidden;
			}
			lstBoxBrowse1.Visibility = Visibility.Hidden;
			lstBoxBrowse2.Visibility = Visibility.Hidden;
			expLeft.Visibility = Visibility.Hidden;
			expRight.Visibility = Visibility.Hidden;
			mnuLocalCache.Opacity = 0.7;
			cmbLocalCache.Opacity = 0.7;
			chkReWire.Visibility = Visibility.Hidden;
			stackChannels.Visibility = Visibility.Hidden;
			grdProjectModeInfo.Visibility = Visibility.Hidden;
			HideAllMenus();
			lblMenu.Visibility = Visibility.Hidden;
			stackMenuButtons.Visibility = Visibility.Hidden;
			grdBrowserMenuSettings.Visibility = Visibility.Hidden;
			lblTaglistCount.Visibility = Visibility.Hidden;
			lblResultsListDimmedRecords.Visibility = Visibility.Hidden;
			grdDetailsDisplaySettings.Visibility = Visibility.Hidden;
			mrkPlayHead.Visibility = Visibility.Hidden;
			cmbDemoVersion.IsEnabled = false;
			cmbDemoVersion.Opacity = 0.0;
			grdWaveFormMenuSettings.Visibility = Visibility.Hidden;
			lblInfo.Visibility = Visibility.Hidden;
			grdBrowerFilter.Visibility = Visibility.Hidden;
			MyWFUpdateStartEndLength(true);
			grdQuickAccess.Visibility = Visibility.Hidden;
			expQAP.Visibility = Visibility.Hidden;
			grdMediaEdited.Visibility = Visibility.Hidden;
			ShowCloudControls(bToggle: false);
			txtRenameTransferOutput.Text = "";
			waveformTimeline.Visibility = Visibility.Visible;
			grdDetailsDisplaySettings.Visibility = Visibility.Collapsed;
			grdPeekTree.Visibility = Visibility.Hidden;
			// The left expander opens when saved as expanded or when firstRun is not 0. The right
			// one, when not saved as expanded, goes through its Collapsed handler as if the user
			// had closed it.
			if (settings.expLeftExpanded || settings.firstRun != 0)
			{
				expLeft.IsExpanded = true;
			}
			if (settings.expRightExpanded)
			{
				expRight.IsExpanded = true;
			}
			else
			{
				expRight_Collapsed(null, null);
			}
			if (chkDirection.IsChecked.Value)
			{
				chkDirection.IsChecked = false;
			}
			btnSourceNexus.Visibility = Visibility.Collapsed;
			// The Source-Nexus button is shown only when an audio device entry's text contains
			// that name; the first match is enough.
			foreach (object item in cmbAudioDevice.Items)
			{
				if (item.ToString().Contains("Source-Nexus"))
				{
					btnSourceNexus.Visibility = Visibility.Visible;
					break;
				}
			}
		}

		#region Licence gate

		/// <summary>
		/// Non-null only while a WMI watcher for USB removals is running. DeviceScan creates it,
		/// and StopWatchingUSBRemoval disposes and clears it.
		/// </summary>
		private System.Management.ManagementEventWatcher _usbRemovalWatcher;

		/// <summary>
		/// Runs the licence scan (WindowDeviceScan: key files, USB keys, the cloud licence and
		/// its offline certificate). The scan window sets the licence flags and the edition; bShow
		/// shows it at once instead of fading it in. With a valid licence a removed USB device
		/// starts the scan again, and a cloud licence starts its keep-alive ping. A demo then runs
		/// the trial check, a valid licence the expiry check.
		/// </summary>
		public void DeviceScan(bool bShow)
		{
			// Stopped first, so a rescan started from the watcher's own event does not leave a
			// second watcher running.
			StopWatchingUSBRemoval();
			WindowDeviceScan scan = new WindowDeviceScan();
			// Owner is set only once this window has loaded; during startup the scan dialog has no
			// owner.
			if (IsLoaded)
				scan.Owner = this;
			if (bShow)
				scan.Opacity = 1;
			scan.ShowDialog();

			// Without a valid licence, SubscriptionCheck is skipped and no watcher is created; a
			// demo only runs the trial check.
			if (!bIsLicenseValid)
			{
				if (bDemo)
					TimeBomb();
				return;
			}
			SubscriptionCheck();
			// The ping timer starts only when neither ping timer exists yet, so repeated scans do
			// not stack timers.
			if (IsSubscriptionLicense && _ping_timer_for_sublicense == null && _ping_timer_for_internet == null)
				StartPingTimerForSubscriptionLicense();
			try
			{
				// WMI polls every 3 seconds for deleted Win32_USBControllerdevice instances, which
				// covers any unplugged USB device, not only a licence key.
				System.Management.WqlEventQuery query = new System.Management.WqlEventQuery("__InstanceDeletionEvent", new TimeSpan(0, 0, 3), "TargetInstance ISA 'Win32_USBControllerdevice'");
				_usbRemovalWatcher = new System.Management.ManagementEventWatcher(new System.Management.ManagementScope("root\\CIMV2"), query);
				// WMI raises the event off the UI thread, so BeginInvoke moves the rescan onto the
				// dispatcher that owns the dialog and labels. The flag is cleared first so the
				// rescan has to set it again. If it does not, and the user is neither a demo nor
				// the free edition, features are disabled.
				_usbRemovalWatcher.EventArrived += (s, args) => Dispatcher.BeginInvoke(new Action(() =>
				{
					Utils.LogWrite(LogEventType.Information, "USB device removed: licence rescan");
					bIsLicenseValid = false;
					DeviceScan(true);
					if (!bIsLicenseValid && !bDemo && !IsFreeEdition)
						DisableAppFeatures(false);
				}));
				_usbRemovalWatcher.Start();
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Warning, "DeviceScan: USB watcher " + ex.Message);
				// A failing WMI setup leaves licensing working without the removal watch; the
				// field is cleared so StopWatchingUSBRemoval has nothing to stop.
				_usbRemovalWatcher = null;
			}
		}

		public void StopWatchingUSBRemoval()
		{
			if (_usbRemovalWatcher == null)
				return;
			try
			{
				_usbRemovalWatcher.Stop();
				_usbRemovalWatcher.Dispose();
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Warning, "StopWatchingUSBRemoval: " + ex.Message);
			}
			// Cleared even when Stop or Dispose throws, so the next DeviceScan creates a fresh
			// watcher.
			_usbRemovalWatcher = null;
		}

		/// <summary>
		/// The CodeMeter build: the licence lives on a CmStick or a network server and is read
		/// through WupiBH.dll. Without it the licence is not valid.
		/// </summary>
		private void CodeMeterCheck()
		{
			// Reset first so that each early exit below leaves the licence invalid.
			bIsLicenseValid = false;
			// A relative path, so the file is looked up in the current working directory.
			if (!File.Exists("WupiBH.dll"))
			{
				Utils.LogWrite(LogEventType.Error, "CodeMeterCheck: WupiBH.dll missing");
				return;
			}
			using (WUPI_Checks checks = new WUPI_Checks(-1))
			{
				// An active check with a CpSystem of 0 still counts as no licence.
				if (checks.IsActive && checks.CpSystem != 0)
				{
					Utils.LogWrite(LogEventType.Information, "CodeMeterCheck: licence found (" + checks.CpSystem + ")");
					setLicenseIsValid();
				}
				else
					Utils.LogWrite(LogEventType.Error, "CodeMeterCheck: no CodeMeter licence");
			}
		}

		/// <summary>
		/// Marks the licence as checked and valid and gives back the features the licence gate
		/// took away. Only the licence checks call it.
		/// </summary>
		public void setLicenseIsValid()
		{
			bIsLicenseValid = true;
			bRegistered = true;
			bDemo = false;
			isActivated = true;
			Utils.LogWrite(LogEventType.Information, "Licence valid");
			// ReEnableAppFeatures runs only once the window's controls exist. While
			// dataGridResults is still null, only the flags are set.
			if (dataGridResults != null)
				ReEnableAppFeatures();
		}

		/// <summary>
		/// The edition name of a licence version code ("520" Ultra, "510" Standard, "500" Lite).
		/// </summary>
		public string GetVersionName(string version)
		{
			// Null and whitespace-only input both give an empty name; an unknown code is echoed
			// untrimmed in the message.
			switch ((version ?? "").Trim())
			{
				case "520": return "ElveZo Ultra";
				case "510": return "ElveZo Standard";
				case "500": return "ElveZo Lite";
				case "": return "";
				default: return "Unknown Version (" + version + ")";
			}
		}

		/// <summary>
		/// The machine id the licences are bound to: the MAC address of the first working network
		/// adapter that is not a loopback or tunnel, as 12 hex digits ("" when there is none).
		/// </summary>
		public string GetMACAddress()
		{
			try
			{
				// Adapters that are Up are tried first; OrderBy keeps the original order within
				// each group.
				foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
					.OrderBy(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up ? 0 : 1))
				{
					if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback
						|| nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
						continue;
					// PhysicalAddress.ToString gives hex digits with no separators; an adapter
					// without an address yields "" and is skipped.
					string mac = nic.GetPhysicalAddress().ToString();
					if (mac.Length > 0)
						return mac;
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "GetMACAddress: " + ex.Message);
			}
			return "";
		}

		/// <summary>
		/// The processor id of the first CPU (WMI Win32_Processor.ProcessorId), "" when unknown.
		/// </summary>
		public string GetProcessorSerial()
		{
			try
			{
				using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
				{
					// Only the first processor that reports a ProcessorId is used.
					foreach (System.Management.ManagementObject mo in searcher.Get())
					{
						object id = mo["ProcessorId"];
						if (id != null)
							return id.ToString().Trim();
					}
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "GetProcessorSerial: " + ex.Message);
			}
			return "";
		}

		/// <summary>
		/// True when host answers a ping, or else an HTTP request, within 3 seconds.
		/// </summary>
		public bool CheckForInternetConnection(string host = "bing.com")
		{
			try
			{
				using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
				{
					// Pings first with a 3000 ms timeout; a host that drops ICMP falls through to
					// the HEAD request. This method only ever sets IsInternetConnection to true.
					if (ping.Send(host, 3000).Status == System.Net.NetworkInformation.IPStatus.Success)
					{
						IsInternetConnection = true;
						return true;
					}
				}
			}
			catch (Exception)
			{
			}
			try
			{
				// A HEAD request with the same 3-second timeout. Any response GetResponse returns
				// without throwing counts; an HTTP error status throws and the method returns
				// false.
				System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://" + host);
				request.Timeout = 3000;
				request.Method = "HEAD";
				using (request.GetResponse())
				{
					IsInternetConnection = true;
					return true;
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Warning, "CheckForInternetConnection(" + host + "): " + ex.Message);
			}
			return false;
		}

		/// <summary>
		/// After the kill list was downloaded: a licence (ticket number or machine id) named in it
		/// is revoked, and the features stay disabled.
		/// </summary>
		private void CheckIsKilled()
		{
			// Reads killList.xml from appDataTemp, the same file that CheckIsKilledNoInternet
			// reads.
			ApplyKillList(this.appDataTemp + @"killList.xml");
		}

		/// <summary>
		/// Without internet checks the kill list of the last download is used, if there is one.
		/// </summary>
		private void CheckIsKilledNoInternet()
		{
			ApplyKillList(this.appDataTemp + @"killList.xml");
		}

		/// <summary>
		/// Revokes the licence when killList.xml names this machine. Each leaf element's trimmed
		/// text is one entry, compared case-insensitively with sTicketNumber and the MAC from
		/// GetMACAddress; an empty ticket or MAC never matches. A missing or unreadable file
		/// changes nothing.
		/// </summary>
		private void ApplyKillList(string killListFile)
		{
			if (!File.Exists(killListFile))
			{
				Utils.LogWrite(LogEventType.Information, "Kill list: none");
				return;
			}
			HashSet<string> killed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.Load(killListFile);
				foreach (System.Xml.XmlNode node in doc.SelectNodes("//*[not(*)]"))
				{
					if (node.InnerText.Trim().Length > 0)
						killed.Add(node.InnerText.Trim());
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "Kill list unreadable: " + ex.Message);
				return;
			}
			string mac = GetMACAddress();
			// For example, a list entry "aabbccddeeff" matches the MAC "AABBCCDDEEFF" because the
			// set ignores case.
			bool isKilled = (sTicketNumber.Length > 0 && killed.Contains(sTicketNumber)) || (mac.Length > 0 && killed.Contains(mac));
			if (!isKilled)
				return;
			Utils.LogWrite(LogEventType.Error, "Licence is on the kill list");
			bIsLicenseValid = false;
			bRegistered = false;
			isActivated = false;
			// The flags are cleared at once on the calling thread, while the UI work is queued to
			// the dispatcher so this method can run off the UI thread.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				DisableAppFeatures(false);
				ShowMessage(LogEventType.Error, "\r\nLicense Revoked:", "This license has been revoked. Please contact ElveZo Support.", "");
			}));
		}

		/// <summary>
		/// Shows or enables the controls each edition has: Free (Creator) has no advanced search,
		/// M/S decoder or Wwise; Lite has no VST rack and no details editing; only Ultra reverses.
		/// </summary>
		public void SetVersionControls()
		{
			// The free edition shows its info label and buttons, disables M/S, collapses the Wwise
			// tree and unchecks its menu item.
			Visibility freeOnly = IsFreeEdition ? Visibility.Visible : Visibility.Hidden;
			lblFreeEdition.Visibility = freeOnly;
			btnFreeDBInfo.Visibility = freeOnly;
			freeDBInfo.Visibility = freeOnly;
			chkMS.IsEnabled = !IsFreeEdition;
			treeWwise.Visibility = IsFreeEdition ? Visibility.Collapsed : Visibility.Visible;
			mnuPeekWwise.IsChecked = !IsFreeEdition;
			tabRack.IsEnabled = !IsLite;
			tabRack.Opacity = IsLite ? 0.4 : 1.0;
			// Details editing is enabled only for Ultra and dimmed to 0.4 otherwise.
			btnDetailsDisplayEdit.IsEnabled = IsUltra && !IsLite;
			btnDetailsDisplayEdit.Opacity = btnDetailsDisplayEdit.IsEnabled ? 1 : 0.4;
			// A free edition in advanced search is switched back to simple search before the peek
			// tree is refreshed.
			if (IsFreeEdition && isAdvancedSearchMode)
				SimpleSearchMode();
			RefreshPeekTree(false);
		}

		/// <summary>
		/// The trial check of the licensing client: with no trial days left the features are
		/// disabled and the activation window opens.
		/// </summary>
		private void TimeBomb()
		{
			trialDaysRemaining = ta.TrialDaysRemaining(trialFlags);
			Utils.LogWrite(LogEventType.Information, "Trial days remaining: " + trialDaysRemaining);
			// When ta reports activation, bDemo is set to true even with no trial days left. Under
			// 1 day without activation, bDemo is cleared and features are disabled with true.
			if (trialDaysRemaining < 1 && !ta.IsActivated())
			{
				bDemo = false;
				DisableAppFeatures(true);
			}
			else
				bDemo = true;
		}

		/// <summary>
		/// Opens the activation window on its licence page.
		/// </summary>
		private void showLicenseManager()
		{
			// Opens with argument 1, where the maintenance paths pass 5.
			WindowActivate win = new WindowActivate(1, true, ref settings);
			win.Owner = this;
			win.ShowDialog();
		}

		private void btnRegister_Click(object sender, RoutedEventArgs e)
		{
			showLicenseManager();
			// The activation window opened to quit leaves the shade on when it closes; the shade
			// of the licence gate stays.
			BlackOut(false);
		}

		private System.Timers.Timer _watchdog_timer_for_offlinekey;

		/// <summary>
		/// While the program runs on the offline certificate of a cloud licence: every minute the
		/// certificate's deadline is checked; once it has passed the program ends. When the
		/// licence server answers again, the certificate is no longer needed.
		/// </summary>
		private void StartWatchDogCloudOfflineKey()
		{
			if (_watchdog_timer_for_offlinekey != null)
				return;
			// Returns at once if a watchdog already runs. The timer fires every 60 s off the UI
			// thread, so all UI updates below go through the application dispatcher.
			_watchdog_timer_for_offlinekey = new System.Timers.Timer(60 * 1000);
			_watchdog_timer_for_offlinekey.AutoReset = true;
			_watchdog_timer_for_offlinekey.Elapsed += (s, e) =>
			{
				DateTime deadline;
				// grace_period_started is read as the deadline, and a value that does not parse
				// counts as expired.
				bool expired = !DateTime.TryParse(CloudOfflineKeyManager.Instance.grace_period_started, out deadline) || deadline < DateTime.Now;
				// Once the server answers, the watchdog stops, the offline flag is cleared and the
				// subscription ping timer takes over if it is not already running.
				if (!expired && CheckForInternetConnection() && CheckSubscriptionLicense() == 1)
				{
					_watchdog_timer_for_offlinekey.Stop();
					_watchdog_timer_for_offlinekey = null;
					IsCloudOfflineKey = false;
					Application.Current.Dispatcher.Invoke(() => SetMark("License Server CheckIn OK!"));
					if (_ping_timer_for_sublicense == null)
						StartPingTimerForSubscriptionLicense();
					return;
				}
				if (expired)
				{
					_watchdog_timer_for_offlinekey.Stop();
					_watchdog_timer_for_offlinekey = null;
					Application.Current.Dispatcher.Invoke(() =>
					{
						Utils.LogWrite(LogEventType.Error, "Cloud offline certificate expired: ElveZo was shut down");
						ShowMessage(LogEventType.Warning, "\r\nCloud Offline Certificate Expired:", "The offline certificate of your Cloud.key has expired. Check your internet connection and launch ElveZo again. ElveZo will now be closed.", "");
						quit(null, null);
					});
					return;
				}
				// For example, 2 h 15 min left shows "2.15 hours". The int cast of TotalHours
				// keeps whole days in the count, matching the startup label.
				TimeSpan remain = deadline.Subtract(DateTime.Now);
				Application.Current.Dispatcher.Invoke(() =>
				{
					lblSubscription3.Content = "Cert. Expires: " + ((int)remain.TotalHours).ToString() + "." + remain.Minutes.ToString() + " hours";
				});
			};
			_watchdog_timer_for_offlinekey.Start();
		}

		#endregion Licence gate

	}
}
