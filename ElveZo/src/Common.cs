/*
 * Provides shared helpers: a string extension that splits mixed-case text with spaces, two plain
 * result holders with public fields, a StringWriter that reports UTF-8, an XML wrapper (iXML) and
 * an appSettings config reader/writer (SetReader). iXML must be loaded from a byte array before
 * any other call; it then reads and edits keys, Steinberg ATTR entries and track names, and
 * serializes back to a string through StringWriterUtf8. SetReader loads a config file, edits
 * add/key/value entries in memory and writes them back to the loaded path. SettingsDataGridColumn
 * round-trips one grid column's layout through a tab-separated Key=Value string.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml;

namespace ElveZo
{
    /// <summary>
    /// Extension Methods for Generic Collections and simple objects
    /// </summary>
    internal static class Extensions
    {
        // We will look for an uppercase character and put a space before it. Works with camelCase too.
        public static string MixedCaseToSpace(this string s)
        {
            // Character 0 is copied unchanged, so a leading capital never gets a space before it,
            // and an empty string throws at s[0]. Each later uppercase character gets one space
            // before it: "ImportResults" becomes "Import Results", "ABC" becomes "A B C", and "A
            // B" becomes "A  B" because existing spaces are kept.
            StringBuilder sb = new StringBuilder();
            sb.Append(s[0]); // leave preceding space intact.
            for (int k = 1; k < s.Length; k++)
            {
                if (Char.IsUpper(s[k]))
                {
                    sb.Append(' ');
                }
                sb.Append(s[k]);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Helper class to Import Audio Files
    /// </summary>
    public class ImportResults : IDisposable
    {
        /// <summary>
        /// Callers read and overwrite these public fields directly; total starts at 1, not 0.
        /// </summary>
        public ImportResults()
        {
            // Default Values
            this.code = 0;
            this.total = 1;
            this.errors = new System.Collections.Specialized.StringCollection();
            this.ImportItems = new System.Collections.Specialized.StringCollection();
            this.folder = "";
            this.IgnoreInjectorPlaybackRegions = true;
            this.isMashAndReplace = false;
            this.newFileNameFromMashAndReplace = "";
            this.SkipHiddenFilesMacOS = true;
            this.LongPathsEnabled = false;
        }

        public int code;
        public int total;
        public StringCollection errors;
        public StringCollection ImportItems;
        public string folder;
        public bool IgnoreInjectorPlaybackRegions;
        public bool isMashAndReplace;
        public string newFileNameFromMashAndReplace;
        public bool SkipHiddenFilesMacOS;
        public bool LongPathsEnabled;

        /// <summary>
        /// Empties and then drops both collections, so errors and ImportItems are null afterwards;
        /// folder and the other flags keep their values, only the two mash-and-replace fields are
        /// reset.
        /// </summary>
        public void Dispose()
        {
            this.errors.Clear();
            this.ImportItems.Clear();
            this.ImportItems = null;
            this.errors = null;
            this.isMashAndReplace = false;
            this.newFileNameFromMashAndReplace = "";
        }
    }

    /// <summary>
    /// Helper class to Open Elvezos XML format
    /// </summary>
    public class OpenResults : IDisposable
    {
        /// <summary>
        /// Starts with the same values as ImportResults for the five fields the two classes share.
        /// </summary>
        public OpenResults()
        {
            this.code = 0;
            this.total = 1;
            this.errors = new System.Collections.Specialized.StringCollection();
            this.ImportItems = new System.Collections.Specialized.StringCollection();
            this.folder = "";
        }

        public int code;
        public int total;
        public StringCollection errors;
        public StringCollection ImportItems;
        public string folder;

        /// <summary>
        /// Leaves errors and ImportItems null, as ImportResults.Dispose does.
        /// </summary>
        public void Dispose()
        {
            this.errors.Clear();
            this.ImportItems.Clear();
            this.ImportItems = null;
            this.errors = null;
        }
    }

    /// <summary>
    /// StringWriter reports UTF-16 by default, and XmlDocument.Save(TextWriter) takes the encoding
    /// written into the XML declaration from the writer; overriding Encoding makes that declaration
    /// read utf-8. All output lands in the StringBuilder passed in.
    /// </summary>
    public class StringWriterUtf8 : StringWriter
    {
        public StringWriterUtf8(StringBuilder sb) : base(sb)
        {
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }

    /// <summary>
    /// Every member except loadFromMemory dereferences xmlDoc, which is null until loadFromMemory
    /// runs. The paths below are XPath from the document node, so they match only when the root
    /// element is BWFXML.
    /// </summary>
    [Serializable]
    public class iXML
    {
        /// <summary>
        /// Wav XMl chunk variables
        /// </summary>
        private XmlDocument xmlDoc;
        private string sBWFXMLNode = "BWFXML";
        private string sBWFNode = "BWFXML/BEXT";
        private string sSteinbergNode = "BWFXML/STEINBERG";
        private string sSteinbergRoot = "BWFXML/STEINBERG/ATTR_LIST";
        private string sSteinbergList = "BWFXML/STEINBERG/ATTR_LIST/ATTR";
        private string sTrackList = "BWFXML/TRACK_LIST/TRACK";

        public void loadFromMemory(byte[] btSource)
        {
            xmlDoc = new XmlDocument();

            try
            {
                MemoryStream ms = new MemoryStream(btSource);
                // With detection on, a byte order mark picks the encoding; without one the reader
                // falls back to UTF-8.
                using (StreamReader stream = new StreamReader(ms, true))
                    xmlDoc.Load(stream);

                // The declaration is set to UTF-8 whatever the source declared, so a later
                // saveToString output stays consistent with it.
                if (xmlDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                {
                    XmlDeclaration dec = (XmlDeclaration)xmlDoc.FirstChild;
                    dec.Encoding = "UTF-8";
                }
                else
                {
                    // Xml Document did not have header so create one to use Encoding of UTF-8
                    XmlDeclaration dec = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                    dec.Encoding = "UTF-8";
                    // Inserting before the document element puts the new declaration ahead of the
                    // root.
                    xmlDoc.InsertBefore(dec, xmlDoc.DocumentElement);
                }
            }
            catch (Exception exception)
            {
                // A failure is only logged, not rethrown, so the caller cannot tell from this
                // method whether the bytes parsed.
                Utils.LogWrite(LogEventType.Error, "loadFromMemory: " + exception.Message);
            }
        }

        /// <summary>
        /// Searches only the direct children of BWFXML. If that node is absent but a root exists,
        /// an empty element named BWFXML is appended to the root before returning false, so this
        /// check can change the document.
        /// </summary>
        public bool KeyExists(string strKey)
        {
            XmlNode node = xmlDoc.SelectSingleNode(sBWFXMLNode);
            if (node == null)
            {
                XmlNode documentElement;
                // add the bext chunk
                documentElement = xmlDoc.DocumentElement;
                if (documentElement == null)
                    return false;

                XmlElement xelKey = xmlDoc.CreateElement(sBWFXMLNode);
                xelKey.InnerText = "";

                documentElement.AppendChild(xelKey);

                return false;
            }

            // Names are compared exactly and case-sensitively; the first match decides.
            foreach (XmlNode subNode in node)
            {
                if (subNode.Name == strKey)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An existing key goes to UpdateKey. A new key becomes a direct child of the root element;
        /// with no root, nothing is added.
        /// </summary>
        public void AddKey(string strKey, string strValue)
        {
            if (KeyExists(strKey))
            {
                UpdateKey(strKey, strValue);
                return;
            }

            XmlNode xndoc = xmlDoc.DocumentElement;

            if (xndoc == null)
                return;   // Key not added

            XmlElement xelKey = xmlDoc.CreateElement(strKey);
            xelKey.InnerText = strValue;

            xndoc.AppendChild(xelKey);
        }

        /// <summary>
        /// parent is only passed to AddKey with an empty value; the existence check and the insert
        /// both use BWFXML/STEINBERG. An existing subkey keeps its old value, and if STEINBERG is
        /// absent nothing is added.
        /// </summary>
        public void AddSubkey(string parent, string strKey, string strValue)
        {
            AddKey(parent, "");

            if (SubkeyExists(sSteinbergNode, strKey))
                return;

            XmlNode xNode = xmlDoc.SelectSingleNode(sSteinbergNode);
            if (xNode == null)
                return;

            XmlElement xelKey = xmlDoc.CreateElement(strKey);
            xelKey.InnerText = strValue;

            xNode.AppendChild(xelKey);
        }

        /// <summary>
        /// parent is an XPath expression; a path that matches nothing gives false.
        /// </summary>
        public bool SubkeyExists(string parent, string strKey)
        {
            XmlNode node = xmlDoc.SelectSingleNode(parent);
            if (node == null)
                return false;

            foreach (XmlNode subNode in node)
            {
                if (subNode.Name == strKey)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only the first matching child, and returns right after RemoveChild so the loop
        /// does not go on over the changed child list.
        /// </summary>
        public void DeleteKey(string strKey)
        {
            if (KeyExists(strKey))
            {
                XmlNode node = xmlDoc.SelectSingleNode(sBWFXMLNode);
                foreach (XmlNode subNode in node)
                {
                    if (subNode.Name == strKey)
                    {
                        node.RemoveChild(subNode);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Existence is checked among BWFXML's children, but the new value is written to the first
        /// matching child of BWFXML/BEXT; if BEXT is missing or has no such child, nothing changes.
        /// </summary>
        public void UpdateKey(string strKey, string newValue)
        {
            if (!KeyExists(strKey))
            {
                AddKey(strKey, newValue);
                return;
            }

            XmlNode node = xmlDoc.SelectSingleNode(sBWFNode);

            if (node == null)
                return;

            foreach (XmlNode subNode in node)
            {
                if ((subNode != null) && (subNode.Name == strKey))
                {
                    subNode.InnerText = newValue;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the whole document, declaration included, as text; on failure the error is
        /// logged and string.Empty is returned.
        /// </summary>
        public string saveToString()
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                // StringWriterUtf8 reports UTF-8, so the declaration stays utf-8 and matches
                // the bytes the iXML chunk is stored in.
                StringWriter writer = new StringWriterUtf8(stringBuilder);
                xmlDoc.Save(writer);
                writer.Flush();

                return stringBuilder.ToString();
            }
            catch (Exception exception)
            {
                Utils.LogWrite(LogEventType.Error, "saveToStrig: " + exception.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the inner text of the first direct child named strKey under the node at path. A
        /// missing path and a missing child both give string.Empty, so an empty value looks the
        /// same as an absent one.
        /// </summary>
        public string GetValue(string strKey, string path)
        {
            XmlNode node = xmlDoc.SelectSingleNode(path);

            if (node == null)
                return string.Empty;

            foreach (XmlNode subNode in node)
            {
                if (subNode.Name == strKey)
                {
                    return subNode.InnerText;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Overwrites the first child named strKey or appends a new one, and returns value. For
        /// example, SetValue("SCENE", "BWFXML", "12") on a document without SCENE appends
        /// &lt;SCENE&gt;12&lt;/SCENE&gt; under BWFXML. Only a path that matches nothing returns
        /// string.Empty.
        /// </summary>
        public string SetValue(string strKey, string path, string value)
        {
            XmlNode node = xmlDoc.SelectSingleNode(path);

            if (node == null)
                return string.Empty;

            foreach (XmlNode subNode in node)
            {
                if (subNode.Name == strKey)
                {
                    subNode.InnerText = value;
                    return value;
                }
            }

            XmlElement newXmlElement = xmlDoc.CreateElement(strKey);
            newXmlElement.InnerText = value;
            node.AppendChild(newXmlElement);
            return value;
        }

        /// <summary>
        /// Each ATTR under ATTR_LIST is a NAME/TYPE/VALUE group; the VALUE of the first ATTR whose
        /// NAME equals strKey is returned. TYPE is not read.
        /// </summary>
        public string GetSteinbergValue(string strKey)
        {
            XmlNodeList attrNodes = xmlDoc.SelectNodes(sSteinbergList);
            if (attrNodes == null)
                return string.Empty;

            foreach (XmlNode attrNode in attrNodes)
            {
                if (attrNode["NAME"] != null)
                {
                    string v = attrNode["NAME"].InnerText;
                    if (v == strKey)
                    {
                        if (attrNode["VALUE"] != null)
                        {
                            string val = attrNode["VALUE"].InnerText.ToString();

                            return val;
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Updates the VALUE of a matching ATTR, or else builds a new NAME/TYPE/VALUE group and
        /// appends it to ATTR_LIST.
        /// </summary>
        public string SetSteinbergValue(string strKey, string strValue)
        {
            XmlNodeList attrNodes = xmlDoc.SelectNodes(sSteinbergList);
            if (attrNodes != null)
            {
                // Check to see if child element exists - if so update it
                foreach (XmlNode attrNode in attrNodes)
                {
                    if (attrNode["NAME"] != null)
                    {
                        string v = attrNode["NAME"].InnerText;
                        if (v == strKey)
                        {
                            // A match without a VALUE child is not updated; the search goes on
                            // and, if no other ATTR matches, a second ATTR with the same NAME is
                            // appended.
                            if (attrNode["VALUE"] != null)
                            {
                                attrNode["VALUE"].InnerText = strValue;
                                return strValue;
                            }
                        }
                    }
                }
            }

            // Key not found - create child
            XmlElement xmlAttr = xmlDoc.CreateElement("ATTR");

            XmlElement xmlName = xmlDoc.CreateElement("NAME");
            xmlName.InnerText = strKey;
            xmlAttr.AppendChild(xmlName);

            int num;
            // TYPE follows whether the text parses as an int: "42" gives int, while "4.2" and
            // "abc" give string.
            string type = int.TryParse(strValue, out num) ? "int" : "string";
            XmlElement xmlType = xmlDoc.CreateElement("TYPE");
            xmlType.InnerText = type;
            xmlAttr.AppendChild(xmlType);

            XmlElement xmlValue = xmlDoc.CreateElement("VALUE");
            xmlValue.InnerText = strValue;
            xmlAttr.AppendChild(xmlValue);

            // ATTR_LIST is not created here. When it is missing, the built element is dropped and
            // string.Empty tells the caller nothing was written.
            XmlNode attrSteinbergList = xmlDoc.SelectSingleNode(sSteinbergRoot);
            if (attrSteinbergList == null)
                return string.Empty;

            attrSteinbergList.AppendChild(xmlAttr);
            return strValue;
        }

        /// <summary>
        /// Builds one line per track, as TRK plus CHANNEL_INDEX plus an optional =NAME. With
        /// TRACK_COUNT 2 and tracks (1, Boom) and (2, no NAME), the result is "TRK1=Boom\nTRK2".
        /// </summary>
        public string GetTrackNameValue(string strKey)
        {
            XmlNodeList trackList = xmlDoc.SelectNodes("BWFXML/TRACK_LIST");
            if (trackList == null)
                return string.Empty;

            int index = 1;

            int tracks = 0;

            foreach (XmlNode attrNode in trackList)
            {
                // If there are several TRACK_LIST nodes, the last TRACK_COUNT wins. Non-numeric
                // text makes Convert.ToInt32 throw out of this method.
                if (attrNode["TRACK_COUNT"] != null)
                    tracks = Convert.ToInt32(attrNode["TRACK_COUNT"].InnerText);
            }

            XmlNodeList attrNodes = xmlDoc.SelectNodes(sTrackList);
            if (attrNodes == null)
                return string.Empty;

            string txt = "";

            foreach (XmlNode attrNode in attrNodes)
            {
                // Stops after tracks entries. With no TRACK_COUNT, tracks stays 0, the loop exits
                // on its first pass and the result is empty.
                if (index == tracks + 1)
                    break;
                // Each counted TRACK must have a CHANNEL_INDEX child, or the indexer returns null
                // and this line throws.
                txt = txt + "TRK" + attrNode["CHANNEL_INDEX"].InnerText.ToString();
                if (attrNode["NAME"] != null)
                {
                    txt = txt + "=" + attrNode["NAME"].InnerText.ToString();
                }
                // Puts a newline between entries but none after the last counted one; the TrimEnd
                // below also strips trailing whitespace from the last NAME.
                if (index != tracks)
                    txt = txt + "\n";
                index++;
            }

            return txt.TrimEnd();
        }
    }

    /// <summary>
    /// Read AppSettings in a App Config file => <add key = value =>
    /// </summary>
    public class SetReader
    {
        /// <summary>
        /// Set only after a successful load; AddKey and saveToConfig write back to this path.
        /// </summary>
        private string sFileName;
        private XmlDocument xmlDoc;
        /// <summary>
        /// Entries are expected as &lt;add key="..." value="..."/&gt; children of this node.
        /// </summary>
        private string sRootNode = "configuration/appSettings";

        /// <summary>
        /// Open Config File
        /// </summary>
        /// <param name="sFile">Full path and filename of configuration file</param>
        public void loadFromConfig(string sFile)
        {
            // A failed load leaves an empty document and keeps the earlier sFileName, so later
            // saves may fail and are only logged.
            xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(sFile);
                sFileName = sFile;
            }
            catch (Exception exception)
            {
                Utils.LogWrite(LogEventType.Error, "loadFromConfig: " + exception.Message);
            }
        }

        /// <summary>
        /// Comments and text nodes have no Attributes and are skipped; key matching is
        /// case-sensitive.
        /// </summary>
        public bool KeyExists(string strKey)
        {
            XmlNode appSettingsNode = xmlDoc.SelectSingleNode(sRootNode);
            if (appSettingsNode == null)
                return false;

            foreach (XmlNode subNode in appSettingsNode)
            {
                if (subNode.Attributes != null)
                {
                    if (subNode.Attributes["key"] != null)
                    {
                        if (subNode.Attributes["key"].Value == strKey)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A new entry is saved to disk at once. For an existing key, the call goes to UpdateKey
        /// and returns before the save, so that change stays in memory until saveToConfig. If
        /// appSettings is missing, nothing is added but the file is still saved.
        /// </summary>
        public void AddKey(string strKey, string strValue)
        {
            XmlNode xndoc = xmlDoc.SelectSingleNode(sRootNode);

            if (KeyExists(strKey))
            {
                UpdateKey(strKey, strValue);
                return;
            }

            if (xndoc != null)
            {
                XmlElement newChild = xmlDoc.CreateElement("add");
                newChild.SetAttribute("key", strKey);
                newChild.SetAttribute("value", strValue);

                xndoc.AppendChild(newChild);
            }
            // Save config file
            try
            {
                xmlDoc.Save(sFileName);
            }
            catch (Exception exception)
            {
                Utils.LogWrite(LogEventType.Error, "AddKey: " + exception.Message);
            }
        }

        /// <summary>
        /// Changes memory only; call saveToConfig to persist the deletion.
        /// </summary>
        public void DeleteKey(string strKey)
        {
            if (KeyExists(strKey))
            {
                XmlNode xndoc = xmlDoc.SelectSingleNode(sRootNode);
                if (xndoc != null)
                {
                    foreach (XmlNode subNode in xndoc)
                    {
                        if (subNode.Attributes != null)
                        {
                            if (subNode.Attributes["key"] != null)
                            {
                                if (subNode.Attributes["key"].Value == strKey)
                                {
                                    xndoc.RemoveChild(subNode);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets value on every entry with this key, since the loop does not stop at the first
        /// match; each entry needs a value attribute. Changes memory only, except for a missing
        /// key, where AddKey saves the file.
        /// </summary>
        public void UpdateKey(string strKey, string newValue)
        {
            if (!KeyExists(strKey))
            {
                AddKey(strKey, newValue);
                return;
            }

            XmlNode xndoc = xmlDoc.SelectSingleNode(sRootNode);
            if (xndoc != null)
            {
                foreach (XmlNode subNode in xndoc)
                {
                    if (subNode.Attributes != null)
                    {
                        if (subNode.Attributes["key"] != null)
                        {
                            if (subNode.Attributes["key"].Value == strKey)
                            {
                                subNode.Attributes["value"].Value = newValue;
                            }
                        }
                    }
                }
            }
        }

        public void saveToConfig()
        {
            try
            {
                xmlDoc.Save(sFileName);
            }
            catch (Exception exception)
            {
                Utils.LogWrite(LogEventType.Error, "saveToConfig: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the value attribute of the first matching entry, or string.Empty when the key or
        /// appSettings is absent.
        /// </summary>
        public string GetValue(string strKey)
        {
            XmlNode xndoc = xmlDoc.SelectSingleNode(sRootNode);
            if (xndoc != null)
            {
                foreach (XmlNode subNode in xndoc)
                {
                    if (subNode.Attributes != null)
                    {
                        if (subNode.Attributes["key"] != null)
                        {
                            if (subNode.Attributes["key"].Value == strKey)
                            {
                                return subNode.Attributes["value"].Value;
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Holds one grid column's layout; ToString and FromString turn it into tab-separated Key=Value
    /// text and back.
    /// </summary>
    public class SettingsDataGridColumn
    {
        public SettingsDataGridColumn()
        {
            // Default Values
            this.Visilibity = true;
            this.DisplayName = "";
            this.DisplayOrder = -1;
            this.DisplayWidth = -1;
        }

        public bool Visilibity { get; set; }
        public string DisplayName { get; set; }
        public int DisplayOrder { get; set; }
        public Double DisplayWidth { get; set; }

        public Xceed.Wpf.DataGrid.SortDirection SortDir { get; set; }

        /// <summary>
        /// Produces text such as
        /// "Visilibity=True\tDisplayName=Name\tDisplayOrder=2\tDisplayWidth=120.50\tSortDir=asc".
        /// SortDir is empty for None, and width has two decimals formatted in the current culture.
        /// </summary>
        public override string ToString()
        {
            string sortDir = "";
            if (SortDir != Xceed.Wpf.DataGrid.SortDirection.None)
                sortDir = SortDir == Xceed.Wpf.DataGrid.SortDirection.Ascending ? "asc" : "desc";

            return String.Format("Visilibity={0}\tDisplayName={1}\tDisplayOrder={2}\tDisplayWidth={3}\tSortDir={4}",
                                           Visilibity, DisplayName, DisplayOrder, DisplayWidth.ToString("f2"), sortDir);
        }

        /// <summary>
        /// Parses into locals that start at the constructor defaults, so a key missing from val
        /// resets that property. The properties are assigned only after every pair has parsed, so
        /// on a failed conversion the object is left unchanged and false is returned.
        /// </summary>
        public bool FromString(string val)
        {
            try
            {
                bool v = true;
                string n = "";
                int o = -1;
                double w = -1;
                Xceed.Wpf.DataGrid.SortDirection d = Xceed.Wpf.DataGrid.SortDirection.None;

                char[] columnSeparator = { '\t' };
                char[] keyValueSeparator = { '=' };
                string[] columns = val.Split(columnSeparator);
                foreach (string columnData in columns)
                {
                    // Only the text between the first and second '=' is used as the value, so a
                    // DisplayName containing '=' is cut short.
                    string[] keyValuepair = columnData.Split(keyValueSeparator);
                    // Fragments without '=' and unknown keys are ignored; for a repeated key, the
                    // last one wins.
                    if (keyValuepair.Length >= 2)
                    {
                        if (keyValuepair[0].CompareTo("Visilibity") == 0)
                        {
                            // Accepts "True" or "False" in any case; other text throws and is
                            // caught below.
                            v = Convert.ToBoolean(keyValuepair[1]);
                        }
                        else if (keyValuepair[0].CompareTo("DisplayName") == 0)
                        {
                            n = keyValuepair[1];
                        }
                        else if (keyValuepair[0].CompareTo("DisplayOrder") == 0)
                        {
                            o = Convert.ToInt32(keyValuepair[1]);
                        }
                        else if (keyValuepair[0].CompareTo("DisplayWidth") == 0)
                        {
                            // Parsed in the current culture, the same culture ToString uses when
                            // formatting.
                            w = Convert.ToDouble(keyValuepair[1]);
                        }
                        else if (keyValuepair[0].CompareTo("SortDir") == 0)
                        {
                            // Empty text keeps None; text starting with "asc" gives Ascending, and
                            // any other non-empty text gives Descending.
                            if (!string.IsNullOrEmpty(Convert.ToString(keyValuepair[1])))
                            {
                                d = Convert.ToString(keyValuepair[1]).StartsWith("asc") ? Xceed.Wpf.DataGrid.SortDirection.Ascending : Xceed.Wpf.DataGrid.SortDirection.Descending;
                            }
                        }
                    }
                }

                this.Visilibity = v;
                this.DisplayName = n;
                this.DisplayOrder = o;
                this.DisplayWidth = w;
                this.SortDir = d;
            }
            catch (Exception exception)
            {
                Utils.LogWrite(LogEventType.Error, "SettingsDataGridColumn.FromString: " + exception.Message);

                return false;
            }
            return true;
        }
    }
}
