using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace ElveZo
{
    public enum LICENSE_STATUS
    {
        UnKnown = 0,
        Active,
        NoInternet,
        NoLicenseServer,
        Deactivated,
        NotFound,
        Expired,
        NoActive,
        MissMatchSerial
    }

    public enum LICENSE_TYPE
    {
        Device,
        Cloud
    }

    /// <summary>
    /// One licence .key file of the Licenses folder. Its status starts UnKnown; the device scan
    /// (WindowDeviceScan) and the licence server decide it.
    /// </summary>
    public class License
    {
        public string LicensePath { get; set; }
        public string DeviceSerial { get; set; }
        public string DeviceType { get; set; }
        public string Version { get; set; }
        public string SubscriptionType { get; set; }
        public string SearchString { get; set; }
        public DateTime SubscriptionEnd { get; set; }
        public bool ServerAddOn { get; set; }
        public LICENSE_STATUS LicenseStatus { get; set; }
        public LICENSE_TYPE LicenseType { get; set; }
    }

    /// <summary>
    /// Reads the licence key files of "&lt;Documents&gt;\ElveZo 5.x\Licenses\*.key". A cloud key
    /// is listed with its ticket number for the licence server to check. A device key is listed only
    /// when its encrypted key opens (RSACrypto.Decrypt); a key that does not open is left out, so with
    /// no valid key the list is empty and nothing is licensed.
    /// </summary>
    public class LicenseManager
    {
        private static LicenseManager _Instance = null;

        public static LicenseManager Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new LicenseManager();
                return _Instance;
            }
        }

        public List<License> Licenses { get; private set; }

        /// <summary>
        /// The folder scanned by RescanAllKeyFile.
        /// </summary>
        public string LicenseFolder { get; set; }

        public LicenseManager()
        {
            Licenses = new List<License>();
            LicenseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElveZo 5.x", "Licenses");
        }

        public void RescanAllKeyFile()
        {
            Licenses.Clear();
            if (!Directory.Exists(LicenseFolder))
            {
                Utils.LogWrite(LogEventType.Information, "RescanAllKeyFile: no Licenses folder " + LicenseFolder);
                return;
            }
            foreach (string file in Directory.GetFiles(LicenseFolder, "*.key", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    License license = ReadKeyFile(file);
                    if (license != null)
                        Licenses.Add(license);
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Error, string.Format("RescanAllKeyFile: {0} skipped: {1}", Path.GetFileName(file), e.Message));
                }
            }
        }

        private static string NodeText(XmlNode node, string name)
        {
            XmlNode child = node[name];
            return child == null ? "" : child.InnerText.Trim();
        }

        private static DateTime ParseDate(string text)
        {
            DateTime d;
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            return DateTime.MinValue;
        }

        private License ReadKeyFile(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(file);
            XmlNode user = doc.SelectSingleNode("/User");
            if (user == null)
            {
                Utils.LogWrite(LogEventType.Error, "RescanAllKeyFile: not a licence key file " + Path.GetFileName(file));
                return null;
            }

            License license = new License();
            license.LicensePath = file;
            license.DeviceType = NodeText(user, "DeviceType");
            license.LicenseStatus = LICENSE_STATUS.UnKnown;
            XmlNode addon = user["Addon"];
            license.ServerAddOn = addon != null && addon.FirstChild != null && addon.FirstChild.InnerText.Trim() != "NO";

            if (license.DeviceType == "Cloud")
            {
                license.LicenseType = LICENSE_TYPE.Cloud;
                license.DeviceSerial = NodeText(user, "Serial");
                license.Version = NodeText(user, "Version");
                if (license.Version == "")
                    license.Version = null;
                license.SubscriptionType = NodeText(user, "SubscriptionType");
                license.SubscriptionEnd = ParseDate(NodeText(user, "SubscriptionEnd"));
                license.SearchString = "Cloud" + license.Version + license.DeviceSerial;
                return license;
            }

            // Device key: "type:version:serial:subscription type:subscription end"
            string[] fields = RSACrypto.Decrypt(NodeText(user, "Key")).Split(':');
            if (fields.Length < 5)
            {
                Utils.LogWrite(LogEventType.Error, "RescanAllKeyFile: malformed device key " + Path.GetFileName(file));
                return null;
            }
            license.LicenseType = LICENSE_TYPE.Device;
            license.Version = fields[1];
            license.DeviceSerial = fields[2];
            license.SubscriptionType = fields[3];
            license.SubscriptionEnd = ParseDate(fields[4]);
            license.SearchString = fields[1] + fields[2];
            return license;
        }
    }
}
