/*
 * Drives a licensing dialog shown over the main window: the constructor records which tab to open
 * and whether the license is expired, and Window_Loaded selects and hides tabs to match. Dropping
 * a .key file runs checkKeyFile, which either decrypts a hardware-bound key and matches it against
 * attached USB disks, dongles or the CPU through ScanUSBDevices, or sends a cloud key to the
 * license web API through CheckSubscriptionLicense. Both paths leave the subscription end in
 * sSubscriptionEnd. The drop handler copies the accepted file into the Licenses folder and then
 * compares that end date with the build date. Trial extension goes through TurboActivate. Closing
 * the dialog may quit the whole application, depending on demo, expiry and launch-tab state held
 * on WindowMain.self.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using wyDay.TurboActivate;
using Path = System.IO.Path;
using System.Xml;
using System.Net.Http;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowActivate.xaml
    /// </summary>
    public partial class WindowActivate : Window
    {
        TurboActivate ta = null;
        public string cpu = string.Empty;

        /// <summary>
        /// Device, version and serial appear only on the killed-license tab (launch value 6).
        /// Window_Loaded copies these public fields into labels once, so they must be assigned
        /// before the window loads.
        /// </summary>
        public string device = "";
        public string version = "";
        public string serial = "";
        /// <summary>
        /// Copied into the maintenance-expired labels in Window_Loaded. A drop whose term is too
        /// old later overwrites those labels with the build and end dates.
        /// </summary>
        public string dateCreated;
        public string maintenancePeriodEnd;
        /// <summary>
        /// Starts as the constructor argument and is set true when a dropped key's term ends before
        /// the build date.
        /// </summary>
        private bool _bExpired = false;
        /// <summary>
        /// Tab index requested by the opener. 5 keeps the maintenance-expired tab, 6 keeps the
        /// killed-license tab, and 0 is redirected to tab 2. btnClose_Click also reads it to decide
        /// whether to quit.
        /// </summary>
        private int _tabLaunch = 0;
        private WindowMain _windowMain;
        /// <summary>
        /// Trial extension code that Extend copies from txtCode.
        /// </summary>
        private string @extension = "";
        /// <summary>
        /// Subscription end as text. checkKeyFile writes it from field 4 of the decrypted key, or
        /// CheckSubscriptionLicense writes it from the server reply, and the drop handler reads it
        /// afterwards. It always holds the value from the last key checked.
        /// </summary>
        private string sSubscriptionEnd = "";
        /// <summary>
        /// Full path of the dropped file. When several files are dropped, only files[0] is handled.
        /// </summary>
        private string xmlFile = "";
        /// <summary>
        /// Button caption chosen in the constructor: "Quit" when expired, "Exit" otherwise.
        /// Window_Closed tests against both words, so this text is part of the close logic.
        /// </summary>
        string sClose = "";

        /// <summary>
        /// Licenses folder under the user's Documents folder, filled in by the drop handler.
        /// </summary>
        private string LicFolder = "";


        /// <summary>
        /// Only records state; the controls are filled in Window_Loaded. The caption chosen here
        /// later decides whether closing the window runs btnClose_Click, because Window_Closed does
        /// so whenever the button text is not "Exit".
        /// </summary>
        public WindowActivate(int tabLaunch, bool bExpired, ref SettingsProgram settings)
        {
            InitializeComponent();
            _windowMain = WindowMain.self;
            _tabLaunch = tabLaunch;
            _bExpired = bExpired;
            if (bExpired)
                sClose = "Quit";
            else
                sClose = "Exit";
        }
        /// <summary>
        /// Dims the main window, moves the dialog 50 units up and selects the requested tab, then
        /// hides the tabs that do not apply. The licenses and activation tabs are hidden in every
        /// case.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)

        {
            WindowMain.self.BlackOut(true);
            this.Window.Top = this.Window.Top - 50;
            this.lblInfo.Visibility = Visibility.Hidden;
            this.btnClose.Content = sClose;

            tabSelection.SelectedIndex = _tabLaunch;

            this.lblDateCreated.Content = dateCreated;
            this.lblDateExpired.Content = maintenancePeriodEnd;
            // Each special tab stays visible only when it is the launch tab. For example, a launch
            // value of 5 keeps the maintenance-expired tab and collapses the killed one.
            if (_tabLaunch != 5)
                this.tabMaintenanceExpired.Visibility = Visibility.Collapsed;
            if (_tabLaunch != 6)
                this.tabKilled.Visibility = Visibility.Collapsed;
            else
            {
                this.lblDevice.Content = device;
                this.lblVersion.Content = version;
                this.lblSerial.Content = serial;
            }

            // Launch value 0 opens tab 2 instead.
            if (_tabLaunch == 0)
                tabSelection.SelectedIndex = 2;
            tabLicenses.IsEnabled = false;
            tabLicenses.Visibility = Visibility.Collapsed;
            tabActivation.IsEnabled = false;
            tabActivation.Visibility = Visibility.Collapsed;

            // The alert image and expired text appear only for an expired demo; every other state
            // shows the hourglass and hides the text.
            if (WindowMain.self.bDemo == true && _bExpired == true)

            {
                imgTrial.Source = new BitmapImage(new Uri("/images/Alert.png", UriKind.Relative));
                txtBlockExpired.Visibility = Visibility.Visible;

            }
            else
            {
                imgTrial.Source = new BitmapImage(new Uri("/images/BH-Hourglass-512.png", UriKind.Relative));
                txtBlockExpired.Visibility = Visibility.Hidden;
            }

            // When WindowMain.self.isCmTarget is set, both online and offline activation are
            // disabled.
            if (WindowMain.self.isCmTarget)
            {
                tabActivation.IsEnabled = false;
                tabOfflineActivation.IsEnabled = false;
            }

        }

        /// <summary>
        /// Returns the text after the last underscore of the file name without its extension. For
        /// "Base_Maintenance_XYZ9.key" the result is "XYZ9"; a name without underscores comes back
        /// whole.
        /// </summary>
        private string getSerialFromFileName(string filename)
        {

            string[] serialExtract = System.IO.Path.GetFileNameWithoutExtension(filename).Split('_');
            if (serialExtract.Length == 0)
            {
                return ""; // empty string check
            }
            return serialExtract[serialExtract.Length - 1];
        }


        /// <summary>
        /// Handles a license file dropped on the window. It validates the file, removes any older
        /// key with the same serial and copies the new one into the Licenses folder, then either
        /// shows the maintenance-expired tab or rescans devices and closes. Errors from validation,
        /// file operations or date conversion are caught and shown as a warning.
        /// </summary>
        private void btnDrop_Drop(object sender, DragEventArgs e)
        {
            // Builds the folder path in steps, adding a backslash only where one is missing. The
            // result is <Documents>\ElveZo 5.x\Licenses with no trailing separator.
            string licenseFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!licenseFile.EndsWith("\\"))
                licenseFile = licenseFile + "\\";
            licenseFile += "ElveZo 5.x";
            if (!licenseFile.EndsWith("\\"))
                licenseFile = licenseFile + "\\";
            LicFolder = licenseFile + "Licenses";
            // Creating the folder first lets the later GetFiles and Copy calls work when no
            // license has been stored yet.
            if (!Directory.Exists(LicFolder))
                Directory.CreateDirectory(LicFolder);

            // Only file drops are handled; any other data format is ignored without a message.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Note that you can have more than one file.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                // Assuming you have one file that you care about, pass it off to whatever
                // handling code you have defined.
                xmlFile = files[0];
                // A file dragged out of the Licenses folder itself is refused with a warning
                // before any checks, since its copy target would be the same location.
                if (xmlFile.Contains(LicFolder))
                {
                    System.Media.SystemSounds.Beep.Play();
                    WindowMain.ShowMessage(LogEventType.Warning, "File Already Exists!", "The dropped License .key file already exists in the 'Licenses' folder!", LicFolder);
                    return;
                }

                try
                {

                    // The extension test is a case-insensitive substring match, so any path
                    // containing ".key" qualifies. Other files fall through to the update-file
                    // message or the not-a-license status text.
                    if (xmlFile.ToLower().Contains(".key"))
                    {
                        // Nothing is copied unless checkKeyFile returns true. That call also fills
                        // sSubscriptionEnd, which is read further down.
                        if (checkKeyFile(xmlFile))
                        {
                            // See what other key files are in the folder, 
                            // and if there is one with the same serial, and the same base name. IE: CmFlash_None_-CMF999737, and CmFlash_Maintenance_-CMF999737
                            // then delete the one thats already there and keep the new one dragged in
                            string[] allXMLs = Directory.GetFiles(LicFolder, "*.key", SearchOption.TopDirectoryOnly);
                            // Only .key files at the top level of the folder are considered.
                            foreach (var licFile in allXMLs)
                            {
                                // Two files count as the same license when each name contains the
                                // other's trailing serial. For example, an existing
                                // "Base_None_XYZ9.key" is deleted when "Base_Maintenance_XYZ9.key"
                                // is dropped. A message is shown for each file removed.
                                if (licFile.Contains(getSerialFromFileName(xmlFile)) && xmlFile.Contains(getSerialFromFileName(licFile)))
                                {
                                    File.Delete(licFile);
                                    WindowMain.ShowMessage(LogEventType.Information, "\r\nLicense Upgrade?", "Another license was found on your system with the same serial number!\r\nIt will be replaced with the newly dropped one.", null);
                                }
                            }


                            // now copy the dropped .key license to the right folder
                            File.Copy(xmlFile, LicFolder + "\\" + Path.GetFileName(xmlFile), true);
                            Utils.LogWrite(LogEventType.Information, "Dropped License file Copied!");

                            // Converts the stored end text through WindowMain.self.getCorrectDate
                            // and reads this assembly's build date. A key whose term ended before
                            // the build date is treated as expired for this build, even though the
                            // file has already been copied.
                            DateTime endDate = WindowMain.self.getCorrectDate(sSubscriptionEnd);
                            System.IO.FileInfo fi = new System.IO.FileInfo(AppDomain.CurrentDomain.FriendlyName);
                            DateTime buildDate = WindowMain.self.GetBuildDate(Assembly.GetExecutingAssembly());
                            // See if the license is a Valid term compared to the Build Date , IE: if its october 2020, and the license only lasts until jUNE 2019, then you're out of luck.
                            if (buildDate > endDate)
                            {
                                // The dialog stays open on the maintenance-expired tab, showing
                                // the build and end dates, and no rescan is done.
                                _bExpired = true;
                                lblDateCreated.Content = buildDate;
                                lblDateExpired.Content = endDate;
                                this.tabMaintenanceExpired.Visibility = Visibility.Visible;
                                tabSelection.SelectedIndex = 5;
                                System.Media.SystemSounds.Beep.Play();
                                return;

                            }
                            else
                            {

                                // Now that license is placed in the Licenses Folder.  Go ahead and close down and rescan to reflect the changes.
                                WindowMain.self.DeviceScan(true);
                                // Setting the caption to "Exit" before closing stops Window_Closed
                                // from running btnClose_Click, which could otherwise quit the
                                // application after a successful drop.
                                this.btnClose.Content = "Exit";
                                this.Close();
                            }
                        }
                    }
                    else
                    {
                        // A file with the update-file extension gets a message pointing to the
                        // other tool; any other file only sets lblStatus.
                        if (xmlFile.ToLower().Contains(".wibucmrau"))
                        {
                            System.Media.SystemSounds.Beep.Play();
                            MessageBox.Show("This is a CmStick Update file.  This should be dragged to the CodeMeter Control Center instead.  Once complete, start launching Injector-CM.exe instead since that version runs on the CmStick license.");

                        }
                        else
                        {
                            System.Media.SystemSounds.Beep.Play();
                            lblStatus.Content = "Not a License .key File!!";
                            return;
                        }
                    }
                }
                catch (Exception xc)
                {
                    System.Media.SystemSounds.Beep.Play();
                    WindowMain.ShowMessage(LogEventType.Warning, "License Drop Error:", xc.ToString(), null);
                }


            }
        }

        /// <summary>
        /// Checks a cloud key online. When the server accepts it, the ticket, processor identifier,
        /// subscription end, add-on flag and version are copied into WindowMain.self. Only serials
        /// of exactly 29 characters are sent; any other length returns false without a request.
        /// Network and parse failures are not caught here and surface in checkKeyFile's catch.
        /// </summary>
        private bool CheckSubscriptionLicense(XmlNode xmlNode)
        {
            bool bSuccess = false;
            string serial = Convert.ToString(xmlNode["Serial"].InnerText);
            if (serial.Length == 29)
            {
                // The built-in base address is replaced by settings.baseURLs["wp-json"] plus
                // "/license/" when that key exists.
                string urlBase = "https://www.vendor-site.example/wp-json/license";
                if (WindowMain.settings.baseURLs.ContainsKey("wp-json"))
                { urlBase = WindowMain.settings.baseURLs["wp-json"] + "/license/"; }

                // The value from WindowMain.self.GetMACAddress goes into the serial query
                // parameter, the account name into user and the machine name into machine. Every
                // value is URI-escaped, and a null becomes an empty string.
                string processorSerial = WindowMain.self.GetMACAddress();
                // Start of newer WopCommerce API

                string userProfile = Environment.UserName;
                string userName = Environment.MachineName;
                string response = null;
                string url = String.Format("{0}/cloud/login/?ticket_number={1}&serial={2}&user={3}&machine={4}",

                     urlBase,
                     Uri.EscapeDataString(serial),
                     Uri.EscapeDataString(processorSerial ?? ""),
                     Uri.EscapeDataString(userProfile ?? ""),
                     Uri.EscapeDataString(userName ?? ""));


                Uri uri = new Uri(url);
                var httpResponseMessage = new HttpClient();
                // Result blocks until the request completes. The reformatted copy, with line
                // breaks after braces and commas, is used only for log lines; parsing uses the raw
                // reply.
                var response2 = httpResponseMessage.GetStringAsync(uri); response = response2.Result.Replace("{", "{\n    ").Replace("}", "\n}").Replace(",", ",\n    ");


                JObject o2 = JObject.Parse(response2.Result);
                // status selects the branch. license_number is passed to SetVersion, and the value
                // "520" also enables the add-on server.
                string status = Convert.ToString(o2.GetValue("status"));
                string sVer = Convert.ToString((o2.GetValue("license_number")));
                // For "activated", only the first space-separated token of next_date is kept. A
                // value shaped "yyyy-MM-dd HH:mm:ss" becomes "yyyy-MM-dd", which the ParseExact
                // call below requires.
                if (status.ToLower() == "activated")
                {
                    sSubscriptionEnd = Convert.ToString((o2.GetValue("next_date")));
                    var values = sSubscriptionEnd.Split(' ');
                    if (values.Length > 0)
                    {
                        sSubscriptionEnd = values[0];
                    }
                    // server_addon must convert to an integer, and 1 maps to "Server-YES". The
                    // add-on is enabled when that holds or the version is 520, except on the free
                    // edition.
                    string sAddOnServer = Convert.ToInt32(o2.GetValue("server_addon")) == 1 ? "Server-YES" : "Server-NO";
                    Utils.LogWrite(LogEventType.Information, "The response from Cloud License Server when logged in: " + response);
                    WindowMain.self.setLicenseIsValid();
                    WindowMain.self.bTerminal = false;
                    WindowMain.self.sTicketNumber = serial;
                    WindowMain.self.sProcessorSerial = processorSerial;
                    WindowMain.self.sSubscriptionEnd = DateTime.ParseExact(sSubscriptionEnd, "yyyy-MM-dd", null);
                    if (sAddOnServer.Contains("Server-YES") || sVer.Equals("520"))
                    {
                        if (!WindowMain.self.IsFreeEdition)
                            WindowMain.self.bAddonServer = true;

                    }
                    Utils.LogWrite(LogEventType.Information, "CheckSubscripton SetVersion()" + sVer);
                    WindowMain.self.SetVersion(sVer);
                    return bSuccess = true;

                }
                else
                {
                    // For "expired", a Maintenance subscription whose next_date is later than this
                    // build's date is still set up as valid, with the same state as an activated
                    // key.
                    if (status.ToLower() == "expired")
                    {
                        string sType = Convert.ToString((o2.GetValue("subscription_type")));
                        DateTime buildDate = WindowMain.self.GetBuildDate(System.Reflection.Assembly.GetExecutingAssembly());
                        string dateValue = o2.Value<string>("next_date");
                        var values = dateValue.Split(' ');
                        if (values.Length > 0)
                        {
                            dateValue = values[0];
                        }
                        // Parsed with the invariant culture; a next_date not in yyyy-MM-dd form
                        // throws and ends the whole check.
                        DateTime dToday = DateTime.ParseExact(dateValue, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        // if the server license has an up to date maintenance header, then set app features accordingly.
                        if (dToday > buildDate && sType == "Maintenance")
                        {
                            // In this branch sSubscriptionEnd is stored in the current culture's
                            // short date form, unlike the yyyy-MM-dd text stored by the other
                            // branches. The drop handler reads it through getCorrectDate.
                            sSubscriptionEnd = dToday.ToShortDateString();

                            string sAddOnServer = Convert.ToInt32(o2.GetValue("server_addon")) == 1 ? "Server-YES" : "Server-NO";
                            Utils.LogWrite(LogEventType.Information, "The response from Cloud License Server when logged in: " + response);
                            WindowMain.self.setLicenseIsValid();
                            WindowMain.self.bTerminal = false;
                            WindowMain.self.sTicketNumber = serial;
                            WindowMain.self.sProcessorSerial = processorSerial;
                            WindowMain.self.sSubscriptionEnd = dToday;
                            if (sAddOnServer.Contains("Server-YES") || sVer.Equals("520"))
                            {
                                if (!WindowMain.self.IsFreeEdition)
                                    WindowMain.self.bAddonServer = true;
                            }
                            Utils.LogWrite(LogEventType.Information, "CheckSubscripton SetVersion()" + sVer);
                            WindowMain.self.SetVersion(sVer);
                            return bSuccess = true;
                        }
                        else
                        {
                            // otherwise license is expired.
                            string sAddOnServer = "";
                            // Otherwise features are disabled, yet true is returned. The drop
                            // handler therefore still copies the key, and its build-date check can
                            // then route to the maintenance-expired tab.
                            sSubscriptionEnd = Convert.ToString((o2.GetValue("next_date")));
                            values = sSubscriptionEnd.Split(' ');
                            if (values.Length > 0)
                            {
                                sSubscriptionEnd = values[0];
                            }
                            Utils.LogWrite(LogEventType.Information, "The response from Cloud License Server when logged in: " + response);
                            WindowMain.self.SetVersion(sVer);
                            WindowMain.self.DisableAppFeatures(false);
                            WindowMain.self.bTerminal = false;
                            WindowMain.self.sTicketNumber = serial;
                            WindowMain.self.sProcessorSerial = processorSerial;
                            WindowMain.self.sSubscriptionEnd = DateTime.ParseExact(sSubscriptionEnd, "yyyy-MM-dd", null);
                            // sAddOnServer is empty in this branch, so only a license_number of
                            // 520 sets bAddonServer here, and without the free-edition test.
                            if (sAddOnServer.Contains("Server-YES") || sVer.Equals("520"))
                                WindowMain.self.bAddonServer = true;

                            Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session Expired! Error:4");
                            return bSuccess = true;
                        }

                    }
                    else if (status.ToLower() == "no-activated")
                    {
                        // "no-activated" is logged and shown as a session already running on
                        // another PC, and false is returned.
                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session already Running on another PC!");
                        WindowMain.ShowMessage(LogEventType.Information, "Cloud License Server", "Cloud Session Already Running!", "a Cloud Session is already running on another PC/Mac with the Cloud .key file that is listed below.  You can view it and force it to 'LogOff' via your 'My Licenses' page'.");
                        return bSuccess = false;
                    }
                    else if (status.ToLower() == "no-ticket-number")
                    {
                        // "no-ticket-number" returns false with only a log line. Any other status
                        // falls through to the final false.
                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud KEY NOT Found as Active in Online Database.!");
                        return bSuccess = false;
                    }
                }
                // End of new API Server Query
            }
            return bSuccess;
        }

        /// <summary>
        /// Loads the dropped XML and checks its User root. A non-cloud key is decrypted with
        /// RSACrypto and matched against hardware; a cloud key is checked online. Returns false
        /// when the root is not User, when the version field is not 500, 510 or 520, or when any
        /// step throws; those exceptions are logged and shown, not rethrown. Load errors from the
        /// XML itself are not caught here and reach the drop handler's catch.
        /// </summary>
        public bool checkKeyFile(string filePath)
        {
            XmlDocument XMLDoc = new XmlDocument();
            // With XmlResolver set to null, external DTDs and entities referenced by the file are
            // not fetched.
            XMLDoc.XmlResolver = null;
            XMLDoc.Load(@filePath);
            Utils.LogWrite(LogEventType.Information, "checkKeyFile: Started!");

            string strSerial = "";
            bool success = false;
            // The absolute path "/User" can only match the document element, so the loop body runs
            // once or not at all.
            XmlNodeList records = XMLDoc.SelectNodes("/User");
            foreach (XmlNode xmlList in records)
            {
                try
                {
                    if (Convert.ToString(xmlList["DeviceType"].InnerText) != "Cloud")
                    {
                        Utils.LogWrite(LogEventType.Information, "checkKeyFile: 1");
                        // The decrypted key is colon-separated: field 0 is the device type, 1 the
                        // version, 2 the device serial, 3 the subscription type and 4 the
                        // subscription end. A key with fewer than five fields throws an index
                        // error, which is caught below.
                        strSerial = RSACrypto.Decrypt(xmlList["Key"].InnerText);
                        Utils.LogWrite(LogEventType.Information, "checkKeyFile: strserial: " + strSerial);
                        var strArray = new string[6];
                        Utils.LogWrite(LogEventType.Information, "checkKeyFile: strArray Count:" + strArray.Length);
                        strArray = strSerial.Split(':');
                        Utils.LogWrite(LogEventType.Information, "checkKeyFile strArray: " + strArray);
                        // Only versions 500, 510 and 520 are accepted; any other version leaves
                        // success false without a message.
                        if (filePath.Contains(".key") && (strArray[1].Equals("500") || strArray[1].Equals("510") || strArray[1].Equals("520")))
                        {
                            Utils.LogWrite(LogEventType.Information, "checkKeyFile: 5");
                            string sVersion = strArray[1];
                            Utils.LogWrite(LogEventType.Information, "checkKeyFile: sVersion: " + strArray[1]);
                            Utils.LogWrite(LogEventType.Information, "checkKeyFile: sSubscriptionType [3]: " + strArray[3]);
                            sSubscriptionEnd = (strArray[4]);
                            Utils.LogWrite(LogEventType.Information, "checkKeyFile: sSubscriptionEnd[4]: " + strArray[4]);
                            // Version and serial are joined into the expected value: "510" and
                            // "ABC123" give "510ABC123". ScanUSBDevices compares that with the
                            // version plus each serial it finds.
                            success = ScanUSBDevices(strArray[1] + strArray[2], strArray[0], sVersion);
                            Utils.LogWrite(LogEventType.Information, "checkKeyFile: result:" + success);
                        }

                    }
                    else
                    {
                        // IsSubscriptionLicense is set even when the online check returns false;
                        // only a thrown exception skips it.
                        success = CheckSubscriptionLicense(xmlList);
                        WindowMain.self.IsSubscriptionLicense = true;
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Information, "checkKeyFile: Error! ===  " + ex);
                    MessageBox.Show("checkKeyFile:\r\n" + ex);
                }
            }
            Utils.LogWrite(LogEventType.Information, "checkKeyFile: ended!");
            return success;
        }
        /// <summary>
        /// Keeps the last backslash-separated segment of a PNP device ID and cuts it at the first
        /// ampersand. "USBSTOR\DISK&amp;VEN_X\ABC123&amp;0" yields "ABC123"; a string without these
        /// separators comes back whole.
        /// </summary>
        private string parseSerialFromDeviceID(string deviceId)
        {
            string[] deviceNameArray;
            string result;
            deviceNameArray = deviceId.Split('\\');
            string[] serialArray;
            string serial;
            int arrayLen = deviceNameArray.Length - 1;
            serialArray = deviceNameArray[arrayLen].Split('&');
            serial = serialArray[0];
            result = serial;
            return result;
        }
        /// <summary>
        /// Returns the text between the first two double quotes, so Win32_LogicalDisk.DeviceID="E:"
        /// yields E:. With fewer than two quotes, the Substring call throws.
        /// </summary>
        private string getValueInQuotes(string inValue)
        {
            string strRet = "";
            int iStart = 0;
            int iPos = 0;
            iStart = inValue.IndexOf('"');
            iPos = inValue.IndexOf('"', iStart + 1);
            strRet = inValue.Substring(iStart + 1, iPos - iStart - 1);
            return strRet;
        }

        /// <summary>
        /// Looks for the hardware named by sType and returns true when sVersion plus a found serial
        /// equals strSerial. Each of the three hardware branches reports "nothing found" and "found
        /// but no match" through WindowMain.ShowMessage. Any other sType returns false with no
        /// message.
        /// </summary>
        private bool ScanUSBDevices(string strSerial, string sType, string sVersion)
        {
            bool success = false;
            string sFoundSerial = "";
            bool foundSomething = false;
            if (sType == "USB")
            {
                // Each logical-disk-to-partition link gives a drive letter and a partition. The
                // partition's disk number is then matched against every disk drive.
                System.Management.ManagementObjectSearcher searcher2 = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition");

                if (searcher2 != null)
                {
                    System.Management.ManagementObjectCollection queryCollection3 = searcher2.Get();
                    if (queryCollection3 != null)
                    {
                        foreach (ManagementObject mo in queryCollection3)
                        {
                            string diskLetter = "";

                            diskLetter = getValueInQuotes(mo["Dependent"].ToString());
                            string[] temp = null;
                            // The quoted part of Antecedent looks like "Disk #1, Partition #0".
                            // Splitting at the comma and removing the six characters "Disk #"
                            // leaves "1", so the name to match becomes \\.\PHYSICALDRIVE1.
                            temp = getValueInQuotes(mo["Antecedent"].ToString()).Split(',');
                            string physicalDisk = temp[0].Remove(0, 6).Trim();

                            // The full disk-drive query is run again for every partition link.
                            System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                            if (searcher != null)
                            {
                                System.Management.ManagementObjectCollection queryCollection = searcher.Get();
                                if (queryCollection != null)
                                {
                                    foreach (ManagementObject mo1 in queryCollection)
                                    {
                                        // only match on the ones that are USB drives, no dvd drives, but aecondary hard disks will also match too, so the PhysicalDrive index should be good enough to prove its the right drive agains the Dependent value   4/17/19
                                        if (Convert.ToString(mo1["Name"]) == "\\\\.\\PHYSICALDRIVE" + physicalDisk & (Convert.ToString(mo1["InterfaceType"]) == "USB" || Convert.ToString(mo1["InterfaceType"]) == "SCSI"))
                                        {
                                            // Only a USB or SCSI disk whose name carries that
                                            // number is read, and its serial comes from the PNP
                                            // device ID. Any such disk sets foundSomething,
                                            // whether or not it matches.
                                            sFoundSerial = parseSerialFromDeviceID(mo1["PNPDeviceID"].ToString());
                                            Utils.LogWrite(LogEventType.Information, "ScanUSBDevices USB Flash Drive: " + sVersion + sFoundSerial + "-" + strSerial);
                                            foundSomething = true;
                                            if (sVersion + sFoundSerial == strSerial)
                                            {
                                                Utils.LogWrite(LogEventType.Information, "ScanUSBDevices USB Scan: Match Found and Successful!");
                                                success = true;
                                                // This break ends only the inner disk loop; the
                                                // outer partition loop keeps running, but success
                                                // stays true.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // No qualifying disk at all gives a warning; disks found without a match give an
                // error naming the expected serial.
                if (!foundSomething)
                {
                    string msg = "No License Qualifying USB Device was Found on this System!\r\nAre you sure one is plugged in?";
                    WindowMain.ShowMessage(LogEventType.Warning, "\r\nScanUSBDevices Error:", msg, null);
                }
                else if (foundSomething && !success)
                {
                    // Removing the first three characters drops the version prefix, so "510ABC123"
                    // is shown as "ABC123".
                    string serial = strSerial.Remove(0, 3).Trim();
                    string msg = String.Format("\r\nThe USB Device for dropped .key file is NOT currently Attached!\r\n\r\nDevice Type: {0}\r\nDevice Serial: {1}", sType, serial);
                    WindowMain.ShowMessage(LogEventType.Error, "\r\nScanUSBDevices Error:", msg, null);
                    Utils.LogWrite(LogEventType.Information, "ScanUSBDevices USB Scan: Match NOT Found!!");
                }
            }
            else if (sType == "iLok")
            {
                // Scans every PnP entity whose name contains the type string. The serial is the
                // device ID after its last backslash with underscores removed, so a final segment
                // "AB_12" becomes "AB12".
                ManagementObjectCollection queryCol = null;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity");
                queryCol = searcher.Get();
                string PNPInfo2 = "";
                string deviceId = "";
                int foundCounter = 0;
                try
                {
                    foreach (ManagementObject mo in queryCol)
                    {
                        if (mo["Name"] != null)
                        {
                            if (mo["Name"].ToString().Contains("iLok"))
                            {
                                foundCounter++;
                                PNPInfo2 = mo["Name"].ToString();
                                deviceId = mo["DeviceID"].ToString();
                                int startPos = deviceId.LastIndexOf('\\');
                                int len = deviceId.Length;
                                deviceId = deviceId.Remove(0, startPos + 1);
                                sFoundSerial = deviceId.Replace("_", "");
                                foundSomething = true;
                                // Every matching device is checked, and one equal serial is enough
                                // for success.
                                if (sVersion + sFoundSerial == strSerial)
                                {
                                    success = true;
                                }

                            }
                        }
                    }

                }
                catch (Exception ew)
                {
                    // A failure during enumeration is shown, and whatever was found before it
                    // still decides the messages below.
                    MessageBox.Show(ew.ToString());
                }

                if (!foundSomething)
                {
                    string msg = "No iLok is currently attached to this System!\r\nAre you sure one is plugged in?";
                    WindowMain.ShowMessage(LogEventType.Warning, "\r\nScanUSBDevices Error:", msg, null);
                }
                else if (foundSomething && !success)
                {
                    Utils.LogWrite(LogEventType.Information, "\r\nScanUSBDevices USB Scan: iLok Match NOT Found!!");
                    string serial = strSerial.Remove(0, 3).Trim();
                    string msg = String.Format("The iLok for dropped .key file is NOT currently attached!\r\n\r\nDevice Type: {0}\r\nDevice Serial: {1}", sType, serial);
                    WindowMain.ShowMessage(LogEventType.Error, "\r\nScanUSBDevices Error:", msg, null);
                }

            }
            else if (sType == "System") // uses Processor ID (which may be consumer hardware, but good enough for BIN-1 levels)
            {
                // Compares against WindowMain.self.GetProcessorSerial(). This is a substring test,
                // so strSerial only has to appear somewhere in sVersion plus the CPU serial.
                string cpuSerial = WindowMain.self.GetProcessorSerial();

                if ((sVersion + cpuSerial).Contains(strSerial))
                {
                    success = true;
                }
                else
                {
                    string msg = "\r\nCPU Serial Number Mismatch!\r\n\r\nThe Serial number of your current CPU doesn't match the one in the license file.  Use License Request to obtain a new license for this PC and kill off the old one.";
                    WindowMain.ShowMessage(LogEventType.Error, "\r\nScanUSBDevices Error:", msg, null);
                }

            }
            return success;
        }

        /// <summary>
        /// Opens the licenses web page, using settings.baseURLs["my-account"] plus "/my-licenses/"
        /// when that key exists. Any failure to start it is ignored.
        /// </summary>
        private void btnGetKeyFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string urlMyLicenses = "https://vendor-site.example/my-account/my-licenses/";
                if (WindowMain.settings.baseURLs.ContainsKey("my-account"))
                { urlMyLicenses = WindowMain.settings.baseURLs["my-account"] + "/my-licenses/"; }
                System.Diagnostics.Process.Start(urlMyLicenses);
            }
            catch
            { }
        }

        /// <summary>
        /// Opens Explorer on the same Licenses folder the drop handler fills, here with a trailing
        /// backslash. Errors are only logged.
        /// </summary>
        private void btnViewLocalLicenses_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string licenseFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!licenseFolder.EndsWith("\\"))
                    licenseFolder = licenseFolder + "\\";
                licenseFolder += "ElveZo 5.x";
                if (!licenseFolder.EndsWith("\\"))
                    licenseFolder = licenseFolder + "\\";
                licenseFolder = licenseFolder + "Licenses\\";

                System.Diagnostics.Process.Start("explorer.exe", licenseFolder);
            }
            catch (Exception xc)
            {
                Utils.LogWrite(LogEventType.Error, "View License Folder: " + xc.Message);
            }
        }

        /// <summary>
        /// Same target and fallback as btnGetKeyFile_Click.
        /// </summary>
        private void btnMyLicenses_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string urlMyLicenses = "https://vendor-site.example/my-account/my-licenses/";
                if (WindowMain.settings.baseURLs.ContainsKey("my-account"))
                { urlMyLicenses = WindowMain.settings.baseURLs["my-account"] + "/my-licenses/"; }
                System.Diagnostics.Process.Start(urlMyLicenses);
            }
            catch { }
        }

        /// <summary>
        /// Opens the licensing-options page and then closes the dialog. Closing runs Window_Closed,
        /// which goes through the close-button logic and may quit when the button does not read
        /// "Exit".
        /// </summary>
        private void lblReadMore_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string urlLicensingOptions = "https://vendor-site.example/licensing-options/";
                if (WindowMain.settings.baseURLs.ContainsKey("licensing-options"))
                { urlLicensingOptions = WindowMain.settings.baseURLs["licensing-options"]; }
                System.Diagnostics.Process.Start(urlLicensingOptions);
            }
            catch
            { }
            this.Close();
        }

        /// <summary>
        /// Copies txtBoxDeviceSerialCode to the clipboard and reports the outcome in lblInfo, which
        /// Window_Loaded had hidden.
        /// </summary>
        private void btnCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetDataObject(txtBoxDeviceSerialCode.Text);
                System.Media.SystemSounds.Beep.Play();
                lblInfo.Content = "Copied to Clipboard!";
                lblInfo.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                lblInfo.Content = "Unable to Copy this String to Clipboard!";
                lblInfo.Visibility = Visibility.Visible;
            }
        }
        private void btnExtendSubscription_Click(object sender, RoutedEventArgs e)
        {
            Extend();
        }

        /// <summary>
        /// Applies the code in txtCode as a trial extension through TurboActivate, using the
        /// system-wide and verified-trial flags; an empty box does nothing. The four specific
        /// TurboActivate errors only show their message. Any other exception disables app features
        /// and asks the user to check the code. On success, features are re-enabled, the remaining
        /// days are read back and shown, and the dialog closes.
        /// </summary>
        public void Extend()
        {
            this.@extension = txtCode.Text;
            bool bExtended = false;
            if (@extension != "")
            {
                try
                {
                    // A new TurboActivate is built from WindowMain.self.TA_GUID and stored on the
                    // main window, replacing the instance held there.
                    WindowMain.self.ta = new TurboActivate(WindowMain.self.TA_GUID, null);
                    WindowMain.self.ta.ExtendTrial(@extension, TA_Flags.TA_SYSTEM | TA_Flags.TA_VERIFIED_TRIAL);
                    bExtended = true;
                }
                catch (InternetException ex)
                {
                    MessageBox.Show(ex.Message);
                }
                catch (ProductDetailsException ex)
                {
                    MessageBox.Show(ex.Message);
                }
                catch (TrialExtUsedException ex)
                {
                    MessageBox.Show(ex.Message);
                }
                catch (TrialExtExpiredException ex)
                {
                    MessageBox.Show(ex.Message);
                }
                catch (Exception ex)
                {
                    WindowMain.self.DisableAppFeatures(true);
                    System.Media.SystemSounds.Beep.Play();
                    WindowMain.ShowMessage(LogEventType.Warning, "\r\nCan't Extend Trial!", "Are you sure the Entered code is Correct?", null);
                    Utils.LogWrite(LogEventType.Information, "Can't Extend Trial: " + ex.Message);
                }


                if (bExtended)
                {
                    WindowMain.self.ReEnableAppFeatures();
                    // The day count is refreshed before Close. btnClose_Click, which Close can
                    // reach through Window_Closed, then sees the new value rather than an old one
                    // below 1.
                    WindowMain.self.trialDaysRemaining = WindowMain.self.ta.TrialDaysRemaining(TA_Flags.TA_SYSTEM | TA_Flags.TA_VERIFIED_TRIAL);
                    WindowMain.self.lblSubscription1.Content = "Demo Mode Extended!";
                    WindowMain.self.lblSubscription2.Content = "Days Remaining: " + WindowMain.self.trialDaysRemaining;
                    WindowMain.self.lblSubscription3.Content = "";

                    System.Media.SystemSounds.Beep.Play();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Opens the store page from settings.baseURLs["store"] or the built-in default; failures
        /// are ignored.
        /// </summary>
        private void lblStore_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string urlStore = "https://vendor-site.example/store";
                if (WindowMain.settings.baseURLs.ContainsKey("store"))
                { urlStore = WindowMain.settings.baseURLs["store"]; }
                System.Diagnostics.Process.Start(urlStore);
            }
            catch
            { }
        }

        /// <summary>
        /// Clears the box only while it still holds the exact placeholder set when tab 4 is
        /// selected.
        /// </summary>
        private void txtCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (txtCode.Text == "enter code here...")
                txtCode.Clear();

        }

        /// <summary>
        /// Tab 4 is the trial tab. When WindowMain.self.isCmTarget is set, code entry and extension
        /// are disabled and the text says demo mode is unavailable; otherwise the placeholder is
        /// put into txtCode.
        /// </summary>
        private void tabSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (this.tabSelection.SelectedIndex)
            {
                case 4:
                    {
                        if (WindowMain.self.isCmTarget)
                        {
                            this.txtCode.Text = "Run the non-CM version to use the Demo!";
                            this.txtCode.IsEnabled = false;
                            this.imgTrial.Source = new BitmapImage(new Uri("/images/Alert.png", UriKind.Relative));
                            this.btnExtendSubscription.IsEnabled = false;
                            this.btnExtendSubscription.Opacity = 0.2;
                            this.lblStore.Visibility = Visibility.Hidden;
                            this.txtBlockTrial.Text = "The CmStick version can not run in demo mode.  Please install and launch the non-CM Version to revert to trial mode.";
                        }
                        else
                            txtCode.Text = "enter code here...";
                        break;
                    }
            }
        }
        /// <summary>
        /// Decides whether leaving the dialog also ends the application. Launch tab 5 in an expired
        /// non-demo state quits, and so does launch tab 6. An unregistered demo with no days left
        /// quits. An unregistered demo with days left, or any registered or non-demo state, only
        /// closes the window and returns.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Execution continues after these quit calls, so the demo check below still runs.
                if (_tabLaunch == 5 && !WindowMain.self.bDemo && WindowMain.self.trialDaysRemaining < 1) //Expired License? its not a demo, but its expired
                    WindowMain.self.quit(null, null);
                if (_tabLaunch == 6) //Killed License?
                    WindowMain.self.quit(null, null);

                if (WindowMain.self.bDemo && !WindowMain.self.bRegistered)
                {
                    if (WindowMain.self.trialDaysRemaining < 1)
                        WindowMain.self.quit(null, null); // if a demo license is expired and non licensed system, quit.
                    else
                    {
                        this.Close(); // if a demo license has time left.
                        return;
                    }
                }
                else
                {
                    this.Close();
                    return;
                }


            }
            catch (InternetException ex)
            {
                WindowMain.ShowError("\r\nAuthorization Error:", ex.Message);
            }
            catch (ProductDetailsException ex)
            {
                WindowMain.ShowError("\r\nAuthorization Error:", ex.Message);
            }
            catch (TrialExtExpiredException ex)
            {
                WindowMain.ShowError("\r\nAuthorization Error:", ex.Message + "\r\n\r\nElveZo will quit now!");
                WindowMain.self.quit(null, null);
            }
            catch (TurboActivateException ex)
            {
                WindowMain.ShowError("\r\nAuthorization Error:", ex.Message + "\r\n\r\nElveZo will quit now!");
            }
            catch (Exception ex)
            {
                WindowMain.ShowError("\r\nAuthorization Error:", ex.Message);
                WindowMain.self.quit(null, null);
            }

            // Reached only after the unregistered, no-days-left demo branch or a caught exception;
            // every other path returns right after Close.
            WindowMain.self.quit(null, null); // added this because it seems like if you quit license window w/out doing anything, it should close app to prevent open ended endless free uses.
        }

        /// <summary>
        /// Opens the licenses page like btnGetKeyFile_Click, but without the trailing slash.
        /// </summary>
        private void btnExtend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string urlMyLicenses = "https://vendor-site.example/my-account/my-licenses";
                if (WindowMain.settings.baseURLs.ContainsKey("my-account"))
                { urlMyLicenses = WindowMain.settings.baseURLs["my-account"] + "/my-licenses"; }
                System.Diagnostics.Process.Start(urlMyLicenses);
            }
            catch
            { }
        }
        /// <summary>
        /// Starts the License Request tool from a path relative to the current working directory,
        /// using the runas verb to request elevation. A declined prompt or a missing file is
        /// swallowed by the empty catch. Disposing the Process object does not stop the started
        /// program.
        /// </summary>
        private void btnLaunchNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("License Request\\License Request.exe", "args");
                start.Verb = "runas";
                using (var process = new System.Diagnostics.Process())
                {
                    process.StartInfo = start;
                    process.Start();
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Lifts the main window's blackout unless the dialog was opened as "Quit" while rctFade
        /// exists. When the button does not read "Exit", closing runs btnClose_Click, so closing an
        /// expired dialog by any means goes through the same quit decision.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {

            if (sClose != "Quit" || WindowMain.self.rctFade == null)
            {
                WindowMain.self.BlackOut(false);
            }
            if (this.btnClose.Content.ToString() != "Exit")
                btnClose_Click(null, null);
        }
    }
}
