/*
 * Works out at startup which license key the application runs under. When no key can be used
 * directly, it shows why and offers activation, demo mode or quitting. RescanEx drives the work:
 * it has LicenseManager reload the key files, orders them, takes the first usable one and either
 * accepts a device key locally or logs a cloud key in over HTTP, falling back to a cached offline
 * certificate through CloudOfflineKeyManager. Results go into the shared WindowMain.self state
 * (version, terminal flag, subscription end, server add-on, validity) and into this window's
 * labels. Two WMI watchers started after loading rerun the scan when USB devices come or go, and
 * Window_Closing stops them. Each Close() call here is followed by setting isClosing, which
 * Window_Loaded reads to decide whether to make the window visible.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ElveZo
{
    public partial class WindowDeviceScan : Window
    {
        #region "self variables"
        private string LicFolder = "";
        private readonly string osFolder = "";

        public bool checkKillList = false;
        /// <summary>
        /// License details filled in by the cloud and offline checks from the server reply or the
        /// certificate. Because they are public, they can also be set before the window loads;
        /// Window_Loaded reads sVersion for the version label before any scan has run.
        /// </summary>
        public string sDevice = "";
        public string sServerAddOn = "";
        public string sSubscriptionEnd = "";
        public string sSubscriptionType = "";
        public string sVersion = "";
        #endregion

        #region "public variables"

        /// <summary>
        /// Both watchers are created in Window_Loaded only while the window is visible and are
        /// stopped in Window_Closing; each raises USBInserted.
        /// </summary>
        private ManagementEventWatcher insertWatcher;
        private ManagementEventWatcher removeWatcher;
        /// <summary>
        /// Set right after every Close() in this class. Window_Loaded checks it so that a window
        /// closed by its own first scan is not faded in.
        /// </summary>
        private bool isClosing = false;

        #endregion

        public WindowDeviceScan()
        {
            this.InitializeComponent();
            #region "fade in anims"
            // The window starts fully transparent, and Window_Loaded sets Opacity to 1 only if the
            // scan did not close the window. A window that closes during loading is therefore
            // never drawn visibly.
            this.Opacity = 0;
            #endregion
        }

        #region "methods"

        /// <summary>
        /// A 64-bit Windows defines the ProgramFiles(x86) environment variable and a 32-bit one
        /// does not, so its presence serves as the test.
        /// </summary>
        private bool Is64bitOS
        {
            get
            {
                return (Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null);
            }
        }

        /// <summary>
        /// Subscribes to WMI deletion events for Win32_USBControllerDevice instances, the
        /// association between a USB controller and an attached device, so unplugging a USB device
        /// leads to a rescan.
        /// </summary>
        private void StartWatchingUSBRemoval()
        {
            WqlEventQuery query;
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;
            try
            {
                query = new WqlEventQuery();
                query.EventClassName = "__InstanceDeletionEvent";
                // WMI polls for the change at this interval, so a removal can be reported up to
                // three seconds after it happens.
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";
                removeWatcher = new ManagementEventWatcher(scope, query);
                // Removal uses the same handler as insertion; either way the outcome is a full
                // rescan.
                removeWatcher.EventArrived += new EventArrivedEventHandler(USBInserted);
                removeWatcher.Start();
            }
            catch (Exception)
            {
                // If building the query or Start throws, a watcher that was already constructed is
                // stopped and the error is swallowed. The window then simply gets no automatic
                // rescans.
                if (removeWatcher != null)
                    removeWatcher.Stop();
            }
        }

        #endregion

        #region "events"
        /// <summary>
        /// The first scan runs before the USB watchers start. The scan may already have closed the
        /// window, and the visibility check keeps the watchers from being started on it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            lblVersion.Content = WindowMain.self.GetVersionName(sVersion);
            // The cloud icon stays hidden unless a cloud branch of the scan makes it visible with
            // an error message.
            viewCloudIcon.Visibility = Visibility.Hidden;

            RescanEx();
            if (this.IsVisible == true)
            {
                this.StartWatchingUSBInsertion();
                this.StartWatchingUSBRemoval();
            }

            // Skipped when the scan already closed the window, so a closing window is never made
            // opaque.
            if (!isClosing)
                this.Opacity = 1;
        }

        /// <summary>
        /// Same set-up as StartWatchingUSBRemoval but for creation events, so attaching a USB
        /// device triggers a rescan within the three-second polling interval.
        /// </summary>
        private void StartWatchingUSBInsertion()
        {
            WqlEventQuery query;
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;
            try
            {
                query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";
                insertWatcher = new ManagementEventWatcher(scope, query);
                insertWatcher.EventArrived += new EventArrivedEventHandler(USBInserted);
                insertWatcher.Start();
            }
            catch (Exception)
            {
                if (insertWatcher != null)
                    insertWatcher.Stop();
            }
        }

        /// <summary>
        /// WMI raises EventArrived on a thread other than the UI thread, while RescanEx reads and
        /// writes WPF controls. The scan is therefore run on the UI thread through a blocking
        /// Dispatcher.Invoke. Nothing happens while the window is hidden, for example while
        /// btnRegister_Click has WindowActivate open.
        /// </summary>
        private void USBInserted(object sender, EventArgs e)
        {
            if (this.IsVisible == true)
                Application.Current.Dispatcher.Invoke(new Action(() => RescanEx()));
        }

        /// <summary>
        /// Takes the last backslash-separated segment of a device ID and returns the part before
        /// its first ampersand. For example, "A\B\SER1&amp;0" gives segment "SER1&amp;0" and result
        /// "SER1". A string with no separators is returned whole, and null throws.
        /// </summary>
        private string parseSerialFromDeviceID(string deviceId)
        {
            string[] splitDeviceId = deviceId.Split('\\');
            int arrayLen = splitDeviceId.Length - 1;
            string[] serialArray = splitDeviceId[arrayLen].Split('&');
            string serial = serialArray[0];
            return serial;
        }

        /// <summary>
        /// Returns the text between the first two double quotes. For example, name="abc" has its
        /// quotes at 5 and 9, so the result is Substring(6, 3) = "abc". With fewer than two quotes
        /// the length turns negative and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        private string getValueInQuotes(string inValue)
        {
            string result = "";
            int a = 0;
            int b = 0;
            a = inValue.IndexOf("\"");
            b = inValue.IndexOf("\"", a + 1);
            result = inValue.Substring(a + 1, (b - a - 1));
            return result;
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            // Hands quitting to the main window instead of only closing this dialog.
            WindowMain.self.quit(null, null);
        }

        private void btnRescan_Click(object sender, RoutedEventArgs e)
        {
            // Holding either Ctrl key turns the button into a shortcut that opens Explorer on
            // osFolder instead of rescanning.
            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                Process.Start("explorer.exe", osFolder);
                return;
            }

            RescanEx();
        }

        /// <summary>
        /// The watchers are stopped only when the window is still visible. The main window's
        /// removal watcher is stopped on every close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.IsVisible == true)
            {
                if (insertWatcher != null)
                    insertWatcher.Stop();

                if (removeWatcher != null)
                    removeWatcher.Stop();
            }

            WindowMain.self.StopWatchingUSBRemoval();
        }

        /// <summary>
        /// Applies the offline certificate that CloudOfflineKeyManager has already read, so
        /// readFile must be called first, as RescanEx does. It returns false, changing nothing,
        /// when the certificate was issued for another machine. Otherwise it copies the
        /// certificate's license data into this window and into WindowMain.self, marks the license
        /// valid and returns true.
        /// </summary>
        private bool CheckCloudOfflineLicense()
        {
            string serial = WindowMain.self.GetMACAddress();

            // The certificate is bound to this machine by comparing its system_id with the MAC
            // address that WindowMain reports.
            if (CloudOfflineKeyManager.Instance.system_id != serial)
                return false;

            string license_name = CloudOfflineKeyManager.Instance.license_name;
            sVersion = CloudOfflineKeyManager.Instance.getVersionFromLicenseName(license_name);
            sSubscriptionType = CloudOfflineKeyManager.Instance.subscription_type;
            sSubscriptionEnd = CloudOfflineKeyManager.Instance.subscription_end.ToShortDateString();
            // Kept in the same "Server-YES"/"Server-NO" form that the cloud checks produce, so the
            // add-on test below works the same way for both sources.
            sServerAddOn = CloudOfflineKeyManager.Instance.server_addon == true ? "Server-YES" : "Server-NO";

            WindowMain.self.setLicenseIsValid();

            WindowMain.self.bTerminal = false;
            if (sSubscriptionType == "Terminal")
                WindowMain.self.bTerminal = true;
            WindowMain.self.sTicketNumber = CloudOfflineKeyManager.Instance.serial;
            WindowMain.self.sProcessorSerial = serial;
            WindowMain.self.sSubscriptionEnd = CloudOfflineKeyManager.Instance.subscription_end;

            // The add-on flag is only ever raised here, never cleared. Version "520" turns it on
            // even without the add-on.
            if (sServerAddOn.Contains("Server-YES") || sVersion.Equals("520")) WindowMain.self.bAddonServer = true;

            // SetVersion comes last, after every other WindowMain field has been filled.
            WindowMain.self.SetVersion(sVersion);

            return true;
        }

        /// <summary>
        /// Logs a cloud key in with the license server and applies the reply. It returns true
        /// whenever the server answered and the JSON parsed, whatever the status, including
        /// expired, already running or unknown. It returns false for a serial that is not 29
        /// characters long, or when any exception is thrown. A true result therefore means
        /// "answered", not "active"; the status branches decide what is applied and shown.
        /// </summary>
        private bool CheckCloudLicense(License license)
        {
            bool result = false;
            string ticketNumber = license.DeviceSerial;
            // Only 29-character serials are sent to the server. Any other length returns false
            // without a network call.
            if (ticketNumber.Length == 29)
            {
                string base_url = "https://www.vendor.example/wp-json/license";
                // A "wp-json" entry in the settings replaces the built-in base URL, with
                // "/license" appended.
                if (WindowMain.settings.baseURLs.ContainsKey("wp-json"))
                    base_url = WindowMain.settings.baseURLs["wp-json"] + "/license";
                string serial = WindowMain.self.GetMACAddress();
                string user = System.Environment.UserName;
                string machine = System.Environment.MachineName;
                string loginUrl;

                try
                {
                    // The ticket number, this machine's MAC address, the Windows user name and the
                    // machine name are put into the query string as they are, with no escaping.
                    loginUrl = string.Format("{0}/cloud/login/?ticket_number={1}&serial={2}&user={3}&machine={4}", base_url, ticketNumber, serial, user, machine);
                    Uri requestUri = new Uri(loginUrl);
                    HttpClient httpClient = new HttpClient();
                    // Reading .Result blocks the calling thread, which is the UI thread during
                    // RescanEx, until the response arrives or the request fails.
                    var responseString = httpClient.GetStringAsync(requestUri);

                    // Get the respose results as JSON
                    string jsonString = responseString.Result;
                    // Used only for the log. It adds a line break after each brace and comma, so
                    // {"a":1,"b":2} is logged as three indented lines. Commas inside string values
                    // are split too.
                    string prettyJson = jsonString.Replace("{", "{\n    ").Replace("}", "\n}").Replace(",", ",\n    ");

                    var returnJsonObject = JObject.Parse(jsonString);
                    var status = Convert.ToString(returnJsonObject.GetValue("status"));
                    sVersion = Convert.ToString(returnJsonObject.GetValue("license_number"));
                    sSubscriptionType = Convert.ToString(returnJsonObject.GetValue("subscription_type"));
                    // An expired subscription is still accepted as activated when its next_date
                    // falls on or after the build date of this assembly. This lets a build use a
                    // subscription that was valid when the build was made.
                    if (status.ToLower() == "expired")
                    {
                        var next_date = returnJsonObject.Value<string>("next_date");
                        // next_date may carry a time after a space; only the part before the first
                        // space is parsed, and it must be yyyy-MM-dd or ParseExact throws into the
                        // general catch below.
                        var next_date_array = next_date.Split(' ');
                        if (next_date_array.Length > 0)
                            next_date = next_date_array[0];

                        DateTime currentNextDate = DateTime.ParseExact(next_date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        DateTime assemblyBuildDate = WindowMain.self.GetBuildDate(Assembly.GetExecutingAssembly());

                        if (currentNextDate >= assemblyBuildDate)
                        {
                            status = "activated";
                        }
                    }

                    // Fully valid reply: fills the window fields and WindowMain, records a search
                    // string for the key and sets the version.
                    if (status.ToLower() == "activated")
                    {
                        var next_date = returnJsonObject.Value<string>("next_date");
                        var next_date_array = next_date.Split(' ');
                        if (next_date_array.Length > 0)
                            next_date = next_date_array[0];
                        DateTime currentNextDate = DateTime.ParseExact(next_date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        sSubscriptionEnd = currentNextDate.ToShortDateString();
                        // server_addon must be convertible to an integer; 1 means the add-on is
                        // present, and any other number means it is not.
                        sServerAddOn = Convert.ToInt32(returnJsonObject.GetValue("server_addon")) == 1 ? "Server-YES" : "Server-NO";

                        Utils.LogWrite(LogEventType.Information, "The response from Cloud License Server when logged in: " + prettyJson);

                        WindowMain.self.setLicenseIsValid();

                        WindowMain.self.bTerminal = false;
                        if (sSubscriptionType == "Terminal")
                            WindowMain.self.bTerminal = true;

                        WindowMain.self.sTicketNumber = ticketNumber;
                        WindowMain.self.sProcessorSerial = serial;
                        WindowMain.self.sSubscriptionEnd = currentNextDate;

                        if (sServerAddOn.Contains("Server-YES") || sVersion.Equals("520")) WindowMain.self.bAddonServer = true;

                        // Search strings join "Cloud", the version and the ticket number; for
                        // version "510" and ticket T the string is "Cloud510T". RescanEx clears
                        // this list before each scan.
                        WindowMain.self.deviceSearchStrings.Add("Cloud" + sVersion + ticketNumber);

                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton SetVersion()" + sVersion);
                        WindowMain.self.SetVersion(sVersion);
                    }
                    else if (status.ToLower() == "expired")
                    {
                        // Expired beyond the build date: the license is still marked valid and the
                        // version set, but the subscription end becomes default(DateTime) and the
                        // window shows the expired message and stays open.
                        sSubscriptionEnd = "Subscription Issue";
                        sServerAddOn = "";

                        Utils.LogWrite(LogEventType.Information, "The response from Cloud License Server when logged in: " + prettyJson);

                        WindowMain.self.setLicenseIsValid();
                        WindowMain.self.SetVersion(sVersion);
                        WindowMain.self.bTerminal = false;
                        if (sSubscriptionType == "Terminal")
                            WindowMain.self.bTerminal = true;

                        WindowMain.self.sTicketNumber = ticketNumber;
                        WindowMain.self.sProcessorSerial = serial;
                        WindowMain.self.sSubscriptionEnd = new DateTime();

                        if (sServerAddOn.Contains("Server-YES") || sVersion.Equals("520")) WindowMain.self.bAddonServer = true;

                        viewCloudIcon.Visibility = Visibility.Visible;
                        this.lbltitle.Content = "\r\nCloud Session Expired! Error:1";
                        this.lblDevice.Content = "Cloud License";
                        this.lblKey.Content = "   Key:";
                        this.txtBlockInfo.Text = "This Cloud License is Expired or had troubles Auto-Renewing.  Visit your account on the main Website to see how to Re-activate it.  8)";
                        this.lblVersion.Content = WindowMain.self.GetVersionName(sVersion);
                        this.grdDevices.Visibility = Visibility.Hidden;
                        this.lblSerial.Content = ticketNumber;

                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session Expired! Error:1");
                    }
                    else if (status.ToLower() == "no-activated")
                    {
                        viewCloudIcon.Visibility = Visibility.Visible;
                        this.lbltitle.Content = "Cloud Session Already Running!";
                        this.lblDevice.Content = "Cloud License";
                        this.lblKey.Content = "   Key:";
                        this.txtBlockInfo.Text = "a Cloud Session is already running on another PC/Mac with the Cloud .key file that is listed below.  You can view it and force it to 'LogOff' via your 'My Licenses' page.";
                        this.lblVersion.Content = WindowMain.self.GetVersionName(sVersion);
                        this.grdDevices.Visibility = Visibility.Hidden;
                        this.lblSerial.Content = ticketNumber;
                        this.btnRegister.Content = "My Licenses";
                        this.txtBlockInfoLower.Content = "\r\nOR choose below to work in 'Demo Mode'";

                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session already Running on another PC!");
                    }
                    else if (status.ToLower() == "no-ticket-number")
                    {
                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud KEY NOT Found as Active in Online Database.!");
                    }
                    // Reached for every status, including ones none of the branches above handle.
                    result = true;


                }
                catch (HttpRequestException hre)
                {
                    // Both catches log the same pair of lines and turn the failure into false.
                    // RescanEx then falls back to the offline certificate.
                    Utils.LogWrite(LogEventType.Error, "CheckSubscription: " + hre.Message);
                    Utils.LogWrite(LogEventType.Error, "Cloud License Checking: Can't connect to LDB");
                    result = false;
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Error, "CheckSubscription: " + e.Message);
                    Utils.LogWrite(LogEventType.Error, "Cloud License Checking: Can't connect to LDB");
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Same server login as CheckCloudLicense, but the ticket comes from the Serial child
        /// element of an XML node. There is no build-date grace for expired replies, and next_date
        /// is used whole. A node without Serial throws before the try block, so that error is not
        /// caught here.
        /// </summary>
        private bool CheckSubscriptionLicense(System.Xml.XmlNode xmlNode)
        {
            bool result = false;
            string ticketNumber = Convert.ToString(xmlNode["Serial"].InnerText);
            if (ticketNumber.Length == 29)
            {
                string base_url = "https://www.vendor.example/wp-json/license";
                if (WindowMain.settings.baseURLs.ContainsKey("wp-json"))
                    base_url = WindowMain.settings.baseURLs["wp-json"] + "/license";
                string serial = WindowMain.self.GetMACAddress();
                string user = System.Environment.UserName;
                string machine = System.Environment.MachineName;
                string loginUrl;

                try
                {
                    loginUrl = string.Format("{0}/cloud/login/?ticket_number={1}&serial={2}&user={3}&machine={4}", base_url, ticketNumber, serial, user, machine);
                    Uri requestUri = new Uri(loginUrl);
                    HttpClient httpClient = new HttpClient();
                    var responseString = httpClient.GetStringAsync(requestUri);

                    string jsonString = responseString.Result;
                    string prettyJson = jsonString.Replace("{", "{\n    ").Replace("}", "\n}").Replace(",", ",\n    ");

                    var returnJsonObject = JObject.Parse(jsonString);

                    var status = Convert.ToString(returnJsonObject.GetValue("status"));
                    sVersion = Convert.ToString(returnJsonObject.GetValue("license_number"));
                    sSubscriptionType = Convert.ToString(returnJsonObject.GetValue("subscription_type"));

                    if (status.ToLower() == "activated")
                    {
                        // next_date is stored as received; the ParseExact further down requires
                        // exactly yyyy-MM-dd, and anything else lands in the general catch.
                        sSubscriptionEnd = Convert.ToString(returnJsonObject.GetValue("next_date"));
                        sServerAddOn = Convert.ToInt32(returnJsonObject.GetValue("server_addon")) == 1 ? "Server-YES" : "Server-NO";

                        Utils.LogWrite(LogEventType.Information, "The response from Cloud License Server when logged in: " + prettyJson);

                        WindowMain.self.setLicenseIsValid();
                        // The window is closed before the rest of the license state is filled in.
                        // The remaining assignments still run, because Close returns to this
                        // method.
                        this.Close();
                        this.isClosing = true;

                        WindowMain.self.bTerminal = false;
                        if (sSubscriptionType == "Terminal")
                            WindowMain.self.bTerminal = true;

                        WindowMain.self.sTicketNumber = ticketNumber;
                        WindowMain.self.sProcessorSerial = serial;
                        // A null format provider means the current culture, which does not affect
                        // a purely numeric yyyy-MM-dd pattern.
                        WindowMain.self.sSubscriptionEnd = DateTime.ParseExact(sSubscriptionEnd, "yyyy-MM-dd", null);

                        if (sServerAddOn.Contains("Server-YES") || sVersion.Equals("520")) WindowMain.self.bAddonServer = true;

                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton SetVersion()" + sVersion);
                        WindowMain.self.SetVersion(sVersion);
                    }
                    else if (status.ToLower() == "expired")
                    {
                        sSubscriptionEnd = "Subscription Issue";
                        sServerAddOn = "";

                        Utils.LogWrite(LogEventType.Information, "The response from Cloud License Server when logged in: " + prettyJson);

                        // Unlike the expired branch of CheckCloudLicense, this disables
                        // application features instead of marking the license valid.
                        WindowMain.self.SetVersion(sVersion);
                        WindowMain.self.DisableAppFeatures(false);
                        WindowMain.self.bTerminal = false;
                        if (sSubscriptionType == "Terminal")
                            WindowMain.self.bTerminal = true;

                        WindowMain.self.sTicketNumber = ticketNumber;
                        WindowMain.self.sProcessorSerial = serial;
                        WindowMain.self.sSubscriptionEnd = new DateTime();

                        if (sServerAddOn.Contains("Server-YES") || sVersion.Equals("520")) WindowMain.self.bAddonServer = true;

                        viewCloudIcon.Visibility = Visibility.Visible;
                        this.lbltitle.Content = "\r\nCloud Session Expired! Error:2";
                        this.lblDevice.Content = "Cloud License";
                        this.lblKey.Content = "   Key:";
                        this.txtBlockInfo.Text = "This Cloud License is Expired or had troubles Auto-Renewing.  Visit your account on the main Website to see how to Re-activate it.  8)";
                        this.lblVersion.Content = WindowMain.self.GetVersionName(sVersion);
                        this.grdDevices.Visibility = Visibility.Hidden;
                        this.lblSerial.Content = ticketNumber;

                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session Expired! Error:2");
                    }
                    else if (status.ToLower() == "no-activated")
                    {
                        viewCloudIcon.Visibility = Visibility.Visible;
                        this.lbltitle.Content = "Cloud Session Already Running!";
                        this.lblDevice.Content = "Cloud License";
                        this.lblKey.Content = "   Key:";
                        this.txtBlockInfo.Text = "a Cloud Session is already running on another PC/Mac with the Cloud .key file that is listed below.  You can view it and force it to 'LogOff' via your 'My Licenses' page.";
                        this.lblVersion.Content = WindowMain.self.GetVersionName(sVersion);
                        this.grdDevices.Visibility = Visibility.Hidden;
                        this.lblSerial.Content = ticketNumber;
                        this.btnRegister.Content = "My Licenses";
                        this.txtBlockInfoLower.Content = "\r\nOR choose below to work in 'Demo Mode'";

                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session already Running on another PC!");
                    }
                    else if (status.ToLower() == "no-ticket-number")
                    {
                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud KEY NOT Found as Active in Online Database.!");
                    }
                    result = true;

                }
                catch (HttpRequestException hre)
                {
                    Utils.LogWrite(LogEventType.Error, "CheckSubscription: " + hre.Message);
                    Utils.LogWrite(LogEventType.Error, "Cloud License Checking: Can't connect to LDB");
                    result = false;
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Error, "CheckSubscription: " + e.Message);
                    Utils.LogWrite(LogEventType.Error, "Cloud License Checking: Can't connect to LDB");
                    result = false;
                }
            }

            return result;
        }
        #endregion

        #region "Scan License Keys Folder"

        /// <summary>
        /// Core scan, run on load, on Rescan and on USB changes. It reloads the key files, orders
        /// them with the highest version first and the last-used key in front, and applies the
        /// first key whose status is usable, then closes the window. A single key in a state that
        /// needs the user's attention instead fills in an explanation and leaves the window open.
        /// If no key is applied, the application falls back to demo mode.
        /// </summary>
        private void RescanEx()
        {
            Utils.LogWrite(LogEventType.Information, "RescanEx: Starting >>>");
            // Clears the search strings first, so keys seen in earlier scans do not linger; the
            // device and cloud branches add them back.
            WindowMain.self.deviceSearchStrings.Clear();

            LicenseManager.Instance.RescanAllKeyFile();
            Utils.LogWrite(LogEventType.Information, "RescanEx: 01");

            List<License> licenses = LicenseManager.Instance.Licenses;
            // No key files at all: unregistered demo mode, and the window closes without showing
            // anything.
            if (licenses.Count == 0)
            {
                Utils.LogWrite(LogEventType.Error, "RescanEx: No Licenses file");

                WindowMain.self.bRegistered = false;
                WindowMain.self.bDemo = true;

                this.Close();
                this.isClosing = true;
                return;
            }

            // Licenses with a null Version sort first and the rest by string comparison. Reversing
            // then puts the highest version first and nulls last; for example "510", null, "520"
            // becomes "520", "510", null.
            licenses.Sort((x, y) => (x.Version == null || y.Version == null) ? (x.Version == null ? (y.Version == null ? 0 : -1) : 1) : x.Version.CompareTo(y.Version));
            licenses.Reverse();

            // The key file used last time, stored as a bare file name, is moved to the front so it
            // wins over higher versions.
            if (WindowMain.settings.LastLicensePath != "")
            {
                License found_license = null;
                for (int i = 0; i < licenses.Count(); i++)
                {
                    if (Path.GetFileName(licenses[i].LicensePath) == WindowMain.settings.LastLicensePath)
                    {
                        found_license = licenses[i];
                        break;
                    }
                }
                if (found_license != null)
                {
                    licenses.Remove(found_license);
                    licenses.Insert(0, found_license);
                }
            }
            int count = 0;
            foreach (License license in licenses)
            {
                Utils.LogWrite(LogEventType.Information, "RescanEx: 02 >>> " + license.LicensePath);

                // Only unknown, active, no-internet and no-server statuses are tried. Expired,
                // deactivated, not-found, no-active and mismatched keys are left to the
                // single-license checks after the loop.
                if ((license.LicenseStatus == LICENSE_STATUS.UnKnown) || (license.LicenseStatus == LICENSE_STATUS.Active) || (license.LicenseStatus == LICENSE_STATUS.NoInternet) || (license.LicenseStatus == LICENSE_STATUS.NoLicenseServer) || (license.LicenseType == LICENSE_TYPE.Cloud && license.LicenseStatus == LICENSE_STATUS.UnKnown))
                {
                    if (license.LicenseType == LICENSE_TYPE.Device)
                    {
                        Utils.LogWrite(LogEventType.Information, "RescanEx: 03 Device");
                        // Device keys count only for versions 500, 510 and 520. A device key with
                        // another version is still not applied, but the window is closed and the
                        // loop ends below.
                        if (license.Version == "500" || license.Version == "510" || license.Version == "520")
                        {
                            count++;
                            // The terminal flag is only set here, never cleared, so it can stay
                            // set from an earlier scan.
                            if (license.SubscriptionType == "Terminal")
                                WindowMain.self.bTerminal = true;
                            WindowMain.self.sSubscriptionEnd = license.SubscriptionEnd;
                            WindowMain.self.bAddonServer = license.ServerAddOn;
                            WindowMain.self.deviceSearchStrings.Add(license.SearchString);
                            WindowMain.self.setLicenseIsValid();
                            WindowMain.self.SetVersion(license.Version);
                            WindowMain.self.curLicense = license;
                            Utils.LogWrite(LogEventType.Information, "RescanEx: 04 Device License successfully!");
                        }
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Information, "RescanEx: 05 Cloud License");
                        // Cloud keys go to the server. True only means the server answered, so an
                        // expired or already-running reply also takes this branch.
                        if (CheckCloudLicense(license))
                        {
                            license.LicenseStatus = LICENSE_STATUS.Active;
                            // getCorrectDate converts the subscription end string that
                            // CheckCloudLicense left in sSubscriptionEnd.
                            license.SubscriptionEnd = WindowMain.self.getCorrectDate(this.sSubscriptionEnd);
                            Utils.LogWrite(LogEventType.Information, "RescanEx: 06 Cloud License Successfully!");
                            WindowMain.self.curLicense = license;
                            count++;

                            // After a successful login the key is converted to a certificate that
                            // can later be used offline when the server cannot be reached.
                            CloudOfflineKeyManager.Instance.convertKey2Cert(license.LicensePath);
                            Utils.LogWrite(LogEventType.Information, "RescanEx: 07 Created Cert Key >>> " + CloudOfflineKeyManager.Instance.getCertFilePathFromKeyPath(license.LicensePath));

                            // Only a cloud key that logged in successfully is remembered as the
                            // last license for the ordering above.
                            WindowMain.settings.LastLicensePath = Path.GetFileName(license.LicensePath);
                        }
                        else
                        {
                            // Login failed: the key is marked NoInternet and the app tries the
                            // offline certificate.
                            license.LicenseStatus = LICENSE_STATUS.NoInternet;
                            Utils.LogWrite(LogEventType.Error, "RescanEx: 08 Cloud License Failed!");

                            // The grace period is 1440 minutes (one day) with no internet
                            // connection, and 24 * 60 * 4 = 5760 minutes (four days) when a
                            // connection exists but the server login failed.
                            double grace_minute = 1440;// 24 hours
                            if (WindowMain.self.IsInternetConnection)
                                grace_minute = 24 * 60 * 4;

                            string cert_path = CloudOfflineKeyManager.Instance.getCertFilePathFromKeyPath(license.LicensePath);
                            // Without a certificate, break leaves the loop at once. This skips the
                            // Close, the count and the subscription flag below. With a single key,
                            // the NoInternet check after the loop then closes the window; with
                            // several keys and nothing counted, the scan falls through to demo
                            // mode.
                            if (!File.Exists(cert_path))
                            {
                                Utils.LogWrite(LogEventType.Information, "RescanEx: 09 Not Cert Key File >>> " + cert_path);
                                break;
                            }
                            CloudOfflineKeyManager.Instance.readFile(cert_path);
                            // The grace deadline is written into the certificate only once, on the
                            // first failure; later failures keep the deadline that was already
                            // stored.
                            if (CloudOfflineKeyManager.Instance.grace_period_started == "")
                            {
                                CloudOfflineKeyManager.Instance.updateCertFile(DateTime.Now.AddMinutes(grace_minute));
                            }
                            Utils.LogWrite(LogEventType.Information, "RescanEx: 10 Cloud License Read");

                            // Applies the certificate only if it belongs to this machine; either
                            // outcome is reported to WindowMain through its own flag.
                            bool bOfflineKeyValid = CheckCloudOfflineLicense();
                            if (bOfflineKeyValid)
                            {
                                Utils.LogWrite(LogEventType.Information, "RescanEx: 11 Cert Key Applied!");
                                WindowMain.self.IsCloudOfflineKey = true;
                            }
                            else
                            {
                                Utils.LogWrite(LogEventType.Information, "RescanEx: 12 Cert Key Missing!");
                                WindowMain.self.IsCloudOfflineKeyMissing = true;
                            }
                            // Counted even when the certificate did not match this machine, so
                            // demo mode is not forced on a multi-key setup.
                            count++;
                        }
                        WindowMain.self.IsSubscriptionLicense = true;
                    }

                    // The first key that passed the status filter ends the loop, whether or not it
                    // was applied, and closes the window.
                    this.Close();
                    this.isClosing = true;
                    break;
                }
            }

            // With exactly one key, its status decides what the window shows. These checks run
            // even if the loop above already closed the window.
            if (licenses.Count == 1)
            {
                WindowMain.self.curLicense = licenses[0];
                Utils.LogWrite(LogEventType.Information, "RescanEx: 13 >>> license type: " + licenses[0].LicenseType.ToString() + ", " + licenses[0].LicenseStatus.ToString());
                if (licenses[0].LicenseType == LICENSE_TYPE.Cloud)
                {
                    // A deactivated or unknown-to-server cloud key drops the app into demo mode.
                    if (licenses[0].LicenseStatus == LICENSE_STATUS.Deactivated || licenses[0].LicenseStatus == LICENSE_STATUS.NotFound)
                    {
                        if (licenses[0].LicenseStatus == LICENSE_STATUS.Deactivated)
                            Utils.LogWrite(LogEventType.Information, "RescanEx: 14 >>> Cloud Key is deactivated");
                        else
                            Utils.LogWrite(LogEventType.Information, "RescanEx: 14 >>> Cloud Key not found");
                        WindowMain.self.bRegistered = false;
                        WindowMain.self.bDemo = true;

                        this.Close();
                        this.isClosing = true;
                        return;
                    }
                }
                // An expired key with a Terminal subscription disables features and fills in the
                // expired message; any other expired key is still treated as valid. Both cases
                // close the window afterwards.
                if (licenses[0].LicenseStatus == LICENSE_STATUS.Expired)
                {
                    string license_type = "Cloud";
                    if (licenses[0].LicenseType != LICENSE_TYPE.Cloud)
                        license_type = "Device";

                    if (licenses[0].SubscriptionType == "Terminal")
                    {
                        WindowMain.self.sSubscriptionEnd = licenses[0].SubscriptionEnd;
                        Utils.LogWrite(LogEventType.Information, "RescanEx: 15");
                        WindowMain.self.DisableAppFeatures(false);

                        viewCloudIcon.Visibility = Visibility.Visible;
                        this.lbltitle.Content = "\r\n" + license_type + " Session Expired! Error:3";
                        this.lblDevice.Content = license_type + " License";
                        this.lblKey.Content = "   Key:";
                        this.txtBlockInfo.Text = "This " + license_type + " License is Expired or had troubles Auto-Renewing.  Visit your account on the main Website to see how to Re-activate it.  8)";
                        this.lblVersion.Content = WindowMain.self.GetVersionName(licenses[0].Version);
                        this.grdDevices.Visibility = Visibility.Hidden;
                        this.lblSerial.Content = licenses[0].DeviceSerial;

                        Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session Expired! Error:3");
                    }
                    else
                    {
                        WindowMain.self.sSubscriptionEnd = licenses[0].SubscriptionEnd;
                        Utils.LogWrite(LogEventType.Information, "RescanEx: 16");
                        WindowMain.self.curLicense = licenses[0];
                        if (licenses[0].LicenseType == LICENSE_TYPE.Cloud)
                            WindowMain.self.IsSubscriptionLicense = true;
                        WindowMain.self.setLicenseIsValid();
                    }

                    this.Close();
                    this.isClosing = true;
                    return;
                }
                else if (licenses[0].LicenseType == LICENSE_TYPE.Cloud && licenses[0].LicenseStatus == LICENSE_STATUS.NoActive)
                {
                    WindowMain.self.sSubscriptionEnd = licenses[0].SubscriptionEnd;
                    Utils.LogWrite(LogEventType.Information, "RescanEx: 17");
                    viewCloudIcon.Visibility = Visibility.Visible;
                    this.lbltitle.Content = "Cloud Session Already Running!";
                    this.lblDevice.Content = "Cloud License";
                    this.lblKey.Content = "   Key:";
                    this.txtBlockInfo.Text = "a Cloud Session is already running on another PC/Mac with the Cloud .key file that is listed below.  You can view it and force it to 'LogOff' via your 'My Licenses' page.";
                    this.lblVersion.Content = WindowMain.self.GetVersionName(licenses[0].Version);
                    this.grdDevices.Visibility = Visibility.Hidden;
                    this.lblSerial.Content = licenses[0].DeviceSerial;
                    this.btnRegister.Content = "My Licenses";
                    this.txtBlockInfoLower.Content = "\r\nOR choose below to work in 'Demo Mode'";

                    Utils.LogWrite(LogEventType.Information, "CheckSubscripton: Cloud Session already Running on another PC!");

                    return;
                }
                else if (licenses[0].LicenseType == LICENSE_TYPE.Cloud)
                {
                    // A cloud key that only lacks a connection or server closes the window. Any
                    // offline fallback was already attempted in the loop.
                    if (licenses[0].LicenseStatus == LICENSE_STATUS.NoInternet || licenses[0].LicenseStatus == LICENSE_STATUS.NoLicenseServer)
                    {
                        Utils.LogWrite(LogEventType.Information, "RescanEx: 18");
                        this.Close();
                        this.isClosing = true;
                        return;
                    }
                }
                // A device key whose serial does not match, or whose device is missing, keeps the
                // window open with the device details, so the user can plug the device in (and the
                // USB watchers rescan), activate, use demo mode or quit.
                if (licenses[0].LicenseType == LICENSE_TYPE.Device && licenses[0].LicenseStatus == LICENSE_STATUS.MissMatchSerial)
                {
                    Utils.LogWrite(LogEventType.Information, "RescanEx: 19");
                    this.lbltitle.Content = "Device Serial Miss Matching!";
                    this.lblSerial.Content = licenses[0].DeviceSerial;
                    this.lblDevice.Content = licenses[0].DeviceType;

                    return;
                }
                else if (licenses[0].LicenseType == LICENSE_TYPE.Device && licenses[0].LicenseStatus == LICENSE_STATUS.NotFound)
                {
                    Utils.LogWrite(LogEventType.Information, "RescanEx: 20");
                    this.lbltitle.Content = "Device Not Found!";
                    this.lblSerial.Content = licenses[0].DeviceSerial;
                    this.lblDevice.Content = licenses[0].DeviceType;

                    return;
                }
                else if (licenses[0].LicenseStatus == LICENSE_STATUS.UnKnown)
                {
                    Utils.LogWrite(LogEventType.Information, "RescanEx: 21");
                    this.lbltitle.Content = "UnKnow Error";
                    this.lblSerial.Content = licenses[0].DeviceSerial;
                    this.lblDevice.Content = licenses[0].DeviceType;

                    return;
                }
            }
            else if (count == 0)
            {
                Utils.LogWrite(LogEventType.Information, "RescanEx: 22");
                WindowMain.self.bRegistered = false;
                WindowMain.self.bDemo = true;

                this.Close();
                this.isClosing = true;
            }
        }


        /// <summary>
        /// The user chooses to continue without a license.
        /// </summary>
        private void btnDemo_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self.bDemo = true;
            WindowMain.self.bRegistered = false;

            this.Close();
            this.isClosing = true;
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            // The title text tells this button's two roles apart; the "Session Already Running"
            // titles are set by the already-running branches.
            if (lbltitle.Content.ToString().Contains("Session Already Running"))
            {
                string my_account_url = "https://vendor.example/my-account/my-licenses/";
                // A "my-account" entry in the settings replaces the built-in account page, with
                // "/my-licenses/" appended.
                if (WindowMain.settings.baseURLs.ContainsKey("my-account"))
                    my_account_url = WindowMain.settings.baseURLs["my-account"] + "/my-licenses/";
                Process.Start(my_account_url);

                this.Close();
                this.isClosing = true;
                // After the page opens, the whole application quits, so the user can log off the
                // other session and start again.
                WindowMain.self.quit(null, null);
            }
            else
            {
                // The scan window is hidden while the activation dialog is open, which also keeps
                // USBInserted from rescanning during that time.
                this.Visibility = Visibility.Hidden;
                // The dialog is modal and owned by this window. The shared settings are passed by
                // reference, and the scan window closes once the dialog returns.
                WindowActivate dlg = new WindowActivate(0, true, ref WindowMain.settings);
                dlg.Owner = this;
                dlg.ShowDialog();
                this.Close();
                this.isClosing = true;

            }
        }
        #endregion

    }
}
