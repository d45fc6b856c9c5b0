/*
 * Loads license details from an XML key or certificate file into public fields, and writes them
 * back as an encrypted certificate. convertKey2Cert is the main path: readFile fills the fields,
 * getCertFilePathFromKeyPath derives and stores cert_file_path, and writeFile serializes the
 * fields there. updateCertFile and removeCertFile act on that stored cert_file_path, so one of
 * those first two calls must run before them. Callers usually go through the lazily created shared
 * Instance, and the fields persist between calls.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Security;

namespace ElveZo
{
    public class CloudOfflineKeyManager
    {
        public String version;
        public String machine_name;
        public String license_name;
        public String device_type;
        public String serial;
        public String key;
        public String user_id;
        public String license_id;
        public Boolean server_addon;
        public String subscription_type;
        public DateTime subscription_end;
        public String system_id;
        public DateTime last_connected;
        public String grace_period_started;
        public String notes;

        /// <summary>
        /// Set only inside getCertFilePathFromKeyPath; until then removeCertFile returns early and
        /// updateCertFile has no target path.
        /// </summary>
        private String cert_file_path;
        /// <summary>
        /// Captured once in the constructor and used as the machine id every time a file is
        /// written.
        /// </summary>
        private String cur_system_id;

        /// <summary>
        /// Set true by readFile after a User root is parsed; nothing in this class sets it back to
        /// false.
        /// </summary>
        public Boolean IsReady = false;

        private static CloudOfflineKeyManager _Instance = null;

        /// <summary>
        /// Creates the shared manager on first access and returns the same object afterwards.
        /// </summary>
        public static CloudOfflineKeyManager Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new CloudOfflineKeyManager();

                return _Instance;
            }
        }

        public CloudOfflineKeyManager()
        {
            // The constructor needs WindowMain.self to exist already, since it reads the machine
            // id from it.
            this.cur_system_id = WindowMain.self.GetMACAddress();
        }

        /// <summary>
        /// Maps a license name to a version code, or to "" for unknown names. The checks run in
        /// order, so "5.x Ultra Pro" matches Contains("5.x Ultra") and returns "520". Older names
        /// must match exactly. licenseName must not be null, because Contains is called on it once
        /// the equality test fails.
        /// </summary>
        public String getVersionFromLicenseName(String licenseName)
        {
            if (licenseName == "Lite Edition" || licenseName.Contains("5.x Lite"))
            {
                return "500";
            }
            else if (licenseName == "Standard Edition" || licenseName.Contains("5.x Standard"))
            {
                return "510";
            }
            else if (licenseName == "Ultra Edition" || licenseName.Contains("5.x Ultra"))
            {
                return "520";
            }
            else if (licenseName == "4.x Lite")
            {
                return "400";
            }
            else if (licenseName == "4.x Standard")
            {
                return "410";
            }
            else if (licenseName == "4.x Ultra")
            {
                return "420";
            }
            else if (licenseName == "Injector")
            {
                return "180";
            }
            else if (licenseName == "3.x")
            {
                return "300";
            }
            else if (licenseName == "2.x")
            {
                return "200";
            }
            else if (licenseName == "Rehab")
            {
                return "190";
            }
            else
            {
                return "";
            }
        } //end function getVersionFromLicenseName

        /// <summary>
        /// Fills the fields from the file at path. A missing file returns with nothing changed. Any
        /// parse failure, such as a missing required element, bad XML or an unreadable date, is
        /// swallowed. Fields assigned before the failure keep their new values, and IsReady keeps
        /// its old value.
        /// </summary>
        public void readFile(String path)
        {
            //Check if the file exist.
            if (!File.Exists(path))
                return;

            try
            {
                using (TextReader tr = new StreamReader(path))
                {
                    String readText = tr.ReadToEnd();

                    //Decrypt a certificate with the same password used to encrypt it (null when it does not open); a .key file is plain XML.
                    String decryptText = path.EndsWith(".cert") ? Encryption.Decrypt(readText, "ENCRYPTION_PASSWORD") : readText;

                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(decryptText);

                    // select all nodes needed.
                    XmlNodeList xmlnodes = xmldoc.SelectNodes("/User");

                    foreach (XmlNode xmln in xmlnodes)
                    {
                        this.version = xmln["Version"].InnerText;
                        this.machine_name = xmln["MachineName"].InnerText;
                        this.license_name = xmln["LicenseName"].InnerText;
                        this.device_type = xmln["DeviceType"].InnerText;
                        this.serial = xmln["Serial"].InnerText;
                        this.key = xmln["Key"].InnerText;
                        this.user_id = xmln["UserID"].InnerText;
                        this.license_id = xmln["LicenseID"].InnerText;
                        this.subscription_type = xmln["SubscriptionType"].InnerText;
                        // The parse follows the current culture. The yyyy-MM-dd form written by
                        // writeFile is read back as midnight of that day.
                        this.subscription_end = Convert.ToDateTime(xmln["SubscriptionEnd"].InnerText);
                        this.notes = xmln["Notes"].InnerText;

                        if (xmln["Addon"] != null)
                        {
                            // Only the first child is read (the Server element in writeFile's
                            // layout). Any text other than "NO" counts as an add-on, and an empty
                            // Addon element makes FirstChild null, which throws into the catch.
                            XmlNode addonNode = xmln["Addon"].FirstChild;
                            this.server_addon = addonNode.InnerText != "NO";
                        }
                        else
                        {
                            this.server_addon = false;
                        }

                        if (xmln["MACAddress"] != null)
                        {
                            this.system_id = xmln["MACAddress"].InnerText;
                        }
                        else
                        {
                            // A file without a stored machine id is treated as belonging to this
                            // machine.
                            this.system_id = cur_system_id;
                        }

                        if (xmln["LastConnected"] != null)
                        {
                            this.last_connected = Convert.ToDateTime(xmln["LastConnected"].InnerText);
                        }
                        else
                        {
                            // A missing LastConnected counts as connected just now.
                            this.last_connected = DateTime.Now;
                        }

                        if (xmln["GracePeriodEnd"] != null)
                        {
                            // The GracePeriodEnd element's text is stored under the
                            // grace_period_started name; "" means no grace period is recorded.
                            this.grace_period_started = xmln["GracePeriodEnd"].InnerText;
                        }
                        else
                        {
                            this.grace_period_started = "";
                        }//end if

                        this.IsReady = true;
                    }//end for
                } //end using
            }
            catch(Exception ex)
            {
                
            } //end try

            

        } //end function readfile


        /// <summary>
        /// Deletes the certificate at cert_file_path. An unset path or a missing file does nothing,
        /// and delete errors are ignored.
        /// </summary>
        public void removeCertFile()
        {
            if (String.IsNullOrEmpty(cert_file_path))
                return;

            try
            {
                if(File.Exists(cert_file_path))
                {
                    File.Delete(cert_file_path);
                }
            }
            catch(Exception e)
            {
                //do nothing.
            }
        }

        /// <summary>
        /// Serializes the fields as indented XML, encrypts the text and replaces the file at path.
        /// Text values go through SecurityElement.Escape, so characters such as &amp; or &lt;
        /// cannot break the markup. Any I/O or encryption error is swallowed, and the caller gets
        /// no signal.
        /// </summary>
        public void writeFile(String path)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
            sb.Append(Environment.NewLine);
            sb.Append(@"<User>");
            sb.Append(Environment.NewLine);

            sb.Append("\t"); sb.Append(@"<Version>"); sb.Append(SecurityElement.Escape(version)); sb.Append(@"</Version>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<MachineName>"); sb.Append(SecurityElement.Escape(machine_name)); sb.Append(@"</MachineName>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<LicenseName>"); sb.Append(SecurityElement.Escape(license_name)); sb.Append(@"</LicenseName>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<DeviceType>"); sb.Append(SecurityElement.Escape(device_type)); sb.Append(@"</DeviceType>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<Serial>"); sb.Append(SecurityElement.Escape(serial)); sb.Append(@"</Serial>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<Key>"); sb.Append(SecurityElement.Escape(key)); sb.Append(@"</Key>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<UserID>"); sb.Append(SecurityElement.Escape(user_id)); sb.Append(@"</UserID>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<LicenseID>"); sb.Append(SecurityElement.Escape(license_id)); sb.Append(@"</LicenseID>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<Addon>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append("\t"); sb.Append(@"<Server>"); sb.Append(this.server_addon == false ? "NO" : "YES"); sb.Append(@"</Server>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"</Addon>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<SubscriptionType>"); sb.Append(SecurityElement.Escape(subscription_type)); sb.Append(@"</SubscriptionType>"); sb.Append(Environment.NewLine);
            // Only the date is kept, so a time of day on subscription_end or last_connected is
            // lost on the next read.
            sb.Append("\t"); sb.Append(@"<SubscriptionEnd>"); sb.Append(subscription_end.ToString("yyyy-MM-dd")); sb.Append(@"</SubscriptionEnd>"); sb.Append(Environment.NewLine);
            // The current machine's id is written, not the system_id read from the file, so every
            // written certificate is tied to this machine.
            sb.Append("\t"); sb.Append(@"<MACAddress>"); sb.Append(SecurityElement.Escape(cur_system_id)); sb.Append(@"</MACAddress>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<LastConnected>"); sb.Append(last_connected.ToString("yyyy-MM-dd")); sb.Append(@"</LastConnected>"); sb.Append(Environment.NewLine);
            // An empty grace value writes an empty element, which readFile reads back as "".
            sb.Append("\t"); sb.Append(@"<GracePeriodEnd>"); if(grace_period_started != "") { sb.Append(SecurityElement.Escape(grace_period_started)); } sb.Append(@"</GracePeriodEnd>"); sb.Append(Environment.NewLine);
            sb.Append("\t"); sb.Append(@"<Notes>"); sb.Append(SecurityElement.Escape(notes)); sb.Append(@"</Notes>"); sb.Append(Environment.NewLine);

            sb.Append(@"</User>");
            sb.Append(Environment.NewLine);

            try
            {
                String directory_path = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory_path))
                    Directory.CreateDirectory(directory_path);

                // The old file is deleted first. If the write then fails, the old certificate is
                // gone as well.
                if (File.Exists(path))
                    File.Delete(path);

                // Write the encrypted text to the new file
                using (StreamWriter outputFile = new StreamWriter(path))
                {
                    String streamText = sb.ToString();
                    // The "Encrypted - " prefix is written before the ciphertext, in the same
                    // file.
                    outputFile.Write("Encrypted - " + Encryption.Encrypt(streamText, "ENCRYPTION_PASSWORD"));
                }
            }
            catch (Exception ex)
            {
                //do nothing.
            }
        } //end function writeFile

        /// <summary>
        /// Records the grace-period start time down to seconds and rewrites the certificate at
        /// cert_file_path with all current fields.
        /// </summary>
        public void updateCertFile(DateTime grace_period_started)
        {
            this.grace_period_started = grace_period_started.ToString("yyyy-MM-dd HH:mm:ss");
            this.writeFile(this.cert_file_path);
        } //end function updateCertFile

        /// <summary>
        /// readFile runs first so that writeFile serializes the key's values. If the key could not
        /// be read, the certificate is still written with whatever the fields already held.
        /// </summary>
        public void convertKey2Cert(String path)
        {
            this.readFile(path);

            cert_file_path = this.getCertFilePathFromKeyPath(path);
            this.writeFile(this.cert_file_path);
        }

        public String getCertFilePathFromKeyPath(String keyPath)
        {
            String directory = Path.GetDirectoryName(keyPath);
            String fileName = Path.GetFileNameWithoutExtension(keyPath);

            cert_file_path = Path.Combine(directory, "Certificates", fileName + ".cert");

            return cert_file_path;
        } //end function getCertFilePathFromKeyPath
    } //end class CloudOfflineKeyManager
} //end namespace ElveZo
