/*
 * Holds the nested helper types and shared static state of the main window. UCS category rows are
 * read from a tab-separated file into the static ucsDictionay, keyed by CatID, and looked up,
 * added, removed or replaced there. AlphanumComparatorFast orders strings by cutting them into
 * digit and letter runs and comparing run by run. The interop structs use fixed-size marshalled
 * strings, and the command enum carries explicit numeric values. The read-only IsLaunched
 * dependency property is coerced to false until the window has loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Has no fields of its own: every method reads or writes the static ucsDictionay, so all
        /// instances and the window share one set of entries.
        /// </summary>
        public class UCSManager
        {
            // -------------------------------------
            // description: Load UCS file.
            // -------------------------------------
            public void LoadUCSFile(String p_strFileName, String p_strIdentifier)
            {
                // Counts only lines that have at least four columns, so the first such line is
                // taken as the header even if shorter or blank lines come before it.
                Int32 lineIndex = 0;

                // Column positions used when the header does not name a column: category 0,
                // subcategory 1, catid 2, catshort 3.
                Int32 catIdIndex = 0x02;
                Int32 catIndex = 0x00;
                Int32 subCatIndex = 0x01;
                Int32 catShortIndex = 0x03;

                // Header cells are lowercased before they are compared with these strings. For
                // example, identifier "en" matches a header cell "Category_EN".
                String categoryIdentifier = String.Format("category_{0}", p_strIdentifier);
                String subCatIdentifier = String.Format("subcategory_{0}", p_strIdentifier);

                // Loading replaces the whole set, including entries added earlier through
                // AddUcsInfo.
                ucsDictionay.Clear();

                IEnumerable<String> lines = System.IO.File.ReadLines(p_strFileName, Encoding.UTF8);

                foreach (String strLine in lines)
                {
                    // A line with fewer than four tab-separated columns is skipped and does not
                    // advance lineIndex.
                    String[] columns = strLine.Split('\t');
                    if (columns.Length >= 4)
                    {
                        // After its column indices are taken, the header row falls through to the
                        // code below. It is stored as well, under the text of its own CatID
                        // column.
                        if (lineIndex == 0)
                        {
                            // If a header names the same column twice, the last occurrence wins.
                            for (Int32 iCol = 0; iCol < columns.Length; iCol++)
                            {
                                if (columns[iCol].ToLower().Equals(categoryIdentifier))
                                {
                                    catIndex = iCol;
                                }
                                else if (columns[iCol].ToLower().Equals(subCatIdentifier))
                                {
                                    subCatIndex = iCol;
                                }
                                else if (columns[iCol].ToLower().Equals("catshort"))
                                {
                                    catShortIndex = iCol;
                                }
                                else if (columns[iCol].ToLower().Equals("catid"))
                                {
                                    catIdIndex = iCol;
                                }
                            }
                        }

                        // A later row with at least four columns but fewer than the highest chosen
                        // index throws IndexOutOfRangeException. The load stops with the
                        // dictionary only partly filled.
                        UCSStruct rowUcs = new UCSStruct(columns[catIndex], columns[subCatIndex], columns[catShortIndex]);

                        // Uses the indexer rather than Add, so a repeated CatID overwrites the
                        // earlier row instead of throwing.
                        ucsDictionay[columns[catIdIndex]] = rowUcs;

                        lineIndex++;
                    }
                }
            }

            // -------------------------------------
            // description: Get one ucs information.
            // -------------------------------------
            public UCSStruct GetUcsInfo(String p_strCatID)
            {
                // Stays null when the CatID is not present, so callers must check for null. A null
                // CatID makes ContainsKey throw ArgumentNullException.
                UCSStruct ucsItem = null;

                Boolean isExisted = ucsDictionay.ContainsKey(p_strCatID);

                if (isExisted)
                {
                    ucsItem = ucsDictionay[p_strCatID];
                }

                return ucsItem;
            }

            // -------------------------------------
            // description: Add one ucs information.
            // -------------------------------------
            public Boolean AddUcsInfo(String p_strCatID, String p_strCategory, String p_strSubCategory, String p_strCatShort)
            {
                // Returns false and leaves the existing entry untouched when the CatID is already
                // present. Returns true after inserting a new UCSStruct.
                Boolean confirm = true;

                Boolean isExisted = ucsDictionay.ContainsKey(p_strCatID);

                if (isExisted)
                {
                    confirm = false;
                }
                else
                {
                    UCSStruct ucsItem = new UCSStruct(p_strCategory, p_strSubCategory, p_strCatShort);
                    ucsDictionay.Add(p_strCatID, ucsItem);
                }

                return confirm;
            }

            // -------------------------------------
            // description: Remove one ucs information.
            // -------------------------------------
            public void RemoveUcsInfo(String p_strCatID)
            {
                // A missing CatID is a silent no-op.
                Boolean isExisted = ucsDictionay.ContainsKey(p_strCatID);

                if (isExisted)
                {
                    ucsDictionay.Remove(p_strCatID);
                }
            }

            // -------------------------------------
            // description: Update one ucs information.
            // -------------------------------------
            public Boolean UpdateUcsInfo(String p_strCatID, String p_strCategory, String p_strSubCategory, String p_strCatShort)
            {
                Boolean confirm = true;

                Boolean isExisted = ucsDictionay.ContainsKey(p_strCatID);

                // Removing and then adding swaps in a fresh UCSStruct under the same key. A
                // missing CatID returns false and inserts nothing.
                if (isExisted)
                {
                    ucsDictionay.Remove(p_strCatID);

                    UCSStruct ucsItem = new UCSStruct(p_strCategory, p_strSubCategory, p_strCatShort);
                    ucsDictionay.Add(p_strCatID, ucsItem);
                }
                else
                {
                    confirm = false;
                }

                return confirm;
            }

            // -------------------------------------
            // description: Update/Append one ucs information.
            // -------------------------------------
            public void WriteUCSInfo()
            {
            }

        }
        /// <summary>
        /// Static and keyed by CatID text with the default case-sensitive comparer, so "A01" and
        /// "a01" are different keys.
        /// </summary>
        public static Dictionary<String, UCSStruct> ucsDictionay = new Dictionary<string, UCSStruct>();
        public static NuendoProject nuendoProject = new NuendoProject();

        #region ShareScreenHandler
        private class CultureState
        {
            public CultureInfo Result { get; set; }
        }

        #endregion

        #region GridLibraryControlHandler
        public class SearchResult
        {
            public String filePath { get; set; }
            public DateTime LastWriteDateTime { get; set; }
        }
        #endregion

        #region UpLoad to DB
        private class UploadParams
        {
            /// <summary>
            /// Both values are set only here: the properties are getter-only, so an instance cannot
            /// change after construction.
            /// </summary>
            public UploadParams(string sourcedbpath, string targetdbname)
            {
                source = sourcedbpath;
                target = targetdbname;
            }
            public string source { get; }
            public string target { get; }
        }

        #endregion

        #region Comparer
        /// <summary>
        /// Compares two strings one digit or letter run at a time, and the first run that differs
        /// decides the result.
        /// </summary>
        public class AlphanumComparatorFast : IComparer<string>
        {
            //Method to search comparer to a given string
            public int Compare(string x, string y)
            {
                // A null on either side returns 0, so null is treated as equal to any string.
                string s1 = x as string;
                if (s1 == null)
                {
                    return 0;
                }

                string s2 = y as string;
                if (s2 == null)
                {
                    return 0;
                }

                if (s1 == s2)
                {
                    return 0;
                }

                // For example, "track 12b" becomes ["track","12","b"].
                List<string> l1 = GetList(s1);
                List<string> l2 = GetList(s2);
                // Pads the shorter run list with empty strings. An empty run sorts before a
                // non-empty one, so "a" sorts before "a1".
                while (l1.Count != l2.Count)
                {
                    if (l1.Count < l2.Count)
                        l1.Add("");
                    else
                        l2.Add("");
                }

                int newi1 = 0, newi2 = 0, result1, result2;
                bool isMatch1 = false; bool isMatch2 = false;
                int iResult = 0;
                for (int i = 0; (i < l1.Count) && (i < l2.Count); ++i)
                {
                    // A run that is not a number, or whose value is zero, leaves result at 0 and
                    // is compared as text. A digit run too large for Int32 fails TryParse and is
                    // also compared as text. For example, "0" against "1" compares as text.
                    Int32.TryParse(l1[i], out result1);
                    if (result1 == 0)
                    {
                        isMatch1 = false;
                    }
                    else
                    {
                        // Parses again a string that TryParse has already accepted, so it cannot
                        // throw here.
                        newi1 = (Int32)Convert.ToInt32(l1[i]);
                        isMatch1 = true;
                    }
                    Int32.TryParse(l2[i], out result2);
                    if (result2 == 0)
                    {
                        isMatch2 = false;
                    }
                    else
                    {
                        newi2 = (Int32)Convert.ToInt32(l2[i]);
                        isMatch2 = true;
                    }
                    // Neither run is a nonzero number: ordinary culture-sensitive string
                    // comparison.
                    if (!isMatch2 && !isMatch1)
                    {
                        iResult = l1[i].CompareTo(l2[i]);
                    }
                    else if (isMatch2 && isMatch1)
                    {
                        // Equal values differ only by leading zeros, and the longer text sorts
                        // first. For example, "01" against "1" gives -1.
                        if (newi1 == newi2)
                        {
                            if (l1[i].Length < l2[i].Length)
                                iResult = 1;
                            else if (l1[i].Length > l2[i].Length)
                                iResult = -1;
                            else
                                iResult = 0;
                        }
                        else
                        {
                            // Counts leading zeros. The run with more zeros sorts first whatever
                            // its value, so "007" comes before "10". Equal counts fall back to the
                            // numbers, so "7" comes before "10".
                            Int32 char1zeroCount = l1[i].Trim().Length - l1[i].TrimStart('0').Length;
                            Int32 char2zeroCount = l2[i].Trim().Length - l2[i].TrimStart('0').Length;
                            if (char1zeroCount > char2zeroCount)
                                iResult = -1;
                            else if (char1zeroCount < char2zeroCount)
                                iResult = 1;
                            else
                                iResult = newi1.CompareTo(newi2);
                        }
                    }
                    else
                    {
                        // Only one side is a nonzero number: plain string comparison.
                        iResult = l1[i].CompareTo(l2[i]);
                    }

                    if (iResult != 0)
                        break;
                }
                return iResult;

            }
            /// <summary>
            /// Splits a string into alternating runs of digits and non-digits. Only letters and
            /// digits are kept in a run, so "ab-cd" yields "abcd".
            /// </summary>
            private List<string> GetList(string s1)
            {
                List<string> list = new List<string>();
                string s = "";
                // b tracks whether the current run is digits. A punctuation mark after a letter
                // therefore does not start a new run.
                bool b = s1.Length > 0 && char.IsDigit(s1[0]);     // Start with digit or not
                foreach (char c in s1)
                {
                    // An apostrophe always ends the current run, even between two letters.
                    if (b != char.IsDigit(c) || c == 0x27) // 0x27 is `'` in WMExplore
                    {
                        if (s != "")
                            list.Add(s);

                        s = "";
                        b = char.IsDigit(c);
                    }
                    if (char.IsDigit(c))
                        s += c.ToString();
                    if (char.IsLetter(c))
                        s += c.ToString();
                }
                // The final run is always added, even when empty. An empty string gives [""], and
                // "ab'" gives ["ab",""].
                list.Add(s);
                return list;
            }
        }
        #endregion

        #region Mylibrary Class
        public class LibraryItemInfo
        {
            /// <summary>
            /// MyId starts at -1 and isLib at 0 until the caller sets them.
            /// </summary>
            public LibraryItemInfo()
            {
                MyId = -1;

                isLib = 0;
            }

            public int MyId { get; set; }

            public int? ParentId { get; set; }

            public string Name { get; set; }

            public bool Exported { get; set; }

            public bool IsExpanded { get; set; }

            public string FullPath { get; set; }
            public int isLib { get; set; }
        }
        #endregion

        #region Point class
        /// <summary>
        /// Two 32-bit ints in X, Y order. Implicit conversion turns it into a WPF Point with double
        /// coordinates.
        /// </summary>
        public struct POINT
        {
            public int X;
            public int Y;

            public static implicit operator Point(POINT point)
            {
                return new Point((int)point.X, (int)point.Y);
            }
        }
        #endregion

        #region Cue Part Manager
        /// <summary>
        /// Pairs a command code with the name of the source that sent it.
        /// </summary>
        public class CPMRequestParam
        {
            public BH_LM_COMMAND request_msg;
            public string source_name;
        }

        #endregion

        /// <summary>
        /// Every member has an explicit value, so adding or reordering members does not renumber
        /// the existing ones.
        /// </summary>
        public enum BH_LM_COMMAND : int
        {
            NONE = 0,
            REQUEST_SIGNIN = 1,                                 //Requrest (FROM BH)
            RESPONSE_NOSIGNIN = 2,                              //ELVEZO_LM
            RESPONSE_SIGNEDIN = 3,                              //ELVEZO_LM
            RESPONSE_SIGNEDOUT = 4,                             //ELVEZO_LM
            REQUEST_ADDTODB = 5,                                //Cuepart (FROM CPE)
            REQUEST_PREVIEW = 6,                                //Cuepart (FROM CPE)
            REQUEST_PING = 7,                                   //Requrest (FROM BH)
            RESPONSE_PONG = 8,

            REQUEST_EXISTCPINBHDB = 9,                          //Requrest (FROM BH)
            RESPONSE_EXISTCPINBHDB = 10,

            RESPONSE_REMOVEDDBINBH = 11,                        //Requrest (FROM BH)
            RESPONSE_ADDEDDBINBH = 12,

            RESPONSE_NOWPLAYING = 13,                           //Requrest (FROM BH)
            REQUEST_NOWPAUSE = 14,                              //Requrest (FROM BH)
            REQUEST_NOWSTOPPING = 15,                           //Requrest (FROM BH)
            REQUEST_NOWRESUME = 16,                             //Requrest (FROM BH)
            RESPONSE_NOWSTOPPING = 17,                          //ELVEZO_LM

            REQUEST_VIEWINBH = 18,                              //Requrest (FROM BH)
            RESPONSE_VIEWINBH = 19,                             //Requrest (FROM BH)

            REQUEST_CREATENEWDATABASE = 20,                     //Requrest (FROM BH)

            REQUEST_ADDTODBFROMDOWNLOADED = 21,                 //Requrest (FROM BH)
            RESPONSE_ADDTODBFROMDOWNLOADED = 22,

            REQUEST_MOVEDCPITEM = 23,

            REQUEST_GETDEMOMODE = 24,                           //Requrest (FROM BH)
            RESPONSE_GETDEMOMODE = 25,

            REQUEST_RELINKDB = 26,                              //Requrest (FROM BH)
            RESPONSE_RELINKDB = 27,

            REQUEST_MOVEDB = 28,                                //Requrest (FROM BH)
            RESPONSE_MOVEDB = 29,

            REQUEST_ISDOWNLOADING = 30,                         //Requrest (FROM BH) After send this msg, BH need to wait till receive response_back.
            RESPONSE_ISDOWNLOADING_YES = 31,
            RESPONSE_ISDOWNLOADING_NO = 32,
            RESPONSE_ISDOWNLOADING_0 = 33,

            REQUEST_LOCALIZE = 34,                              //Requrest (FROM BH)                After send this msg, BH will receive both PROGRESS message, and END message.
            RESPONSE_LOCALIZE = 35,
            RESPONSE_LOCALIZE_PROGRESS = 36,                    //Response from BH

            REQUEST_LOCALIZE_STOP = 37,                         //Requrest (FROM BH)
            RESPONSE_LOCALIZE_STOP = 38,

            REQUEST_RELEASE = 39,                               //Requrest (FROM BH)
            RESPONSE_RELEASE = 40,

            RESPONSE_RELEASE_MISSING = 41,
            REQUEST_RELEASE_MISSING_OK = 42,

            RESPONSE_ISMAINTANCEEXPIRED = 43,
            RESPONSE_DIFFVERSION = 44,
            REQUEST_ISKEEPME = 45,
            RESPONSE_ISKEEPME = 46,

            REQUEST_VISIBLE = 47,
            REQUEST_HIDDEN = 48,
            REQUEST_KILL = 49,

            REQUEST_GOTO_STORE = 50,

            //to download master db to elvezodb
            REQUEST_MASTERDB_DOWNLOADED = 51,
            RESPONSE_MASTERDB_DOWNLOADED = 52,

            CHANGED_LOCAL_PATH = 53,

            //to send test email via cpe
            CHANGED_SERVER_NAME = 54,

            //to add MS Free sound samples via cpe
            REQUEST_ADDFREEDB = 55,
            RESPONSE_ADDFREEDB = 56,

            //to notify init completed and real closed
            //so CPE can do operation after.
            INIT_COMPLETED = 57,
            CLOSED = 58
        }

        private delegate void BuldWaveFormFlusher(SelectedRow item);
        #region CSQLServerInfo
        public struct CSQLServerInfo
        {
            public string key_name;
            public string server_version;
            public string server_license;
            public int server_hours_running;
            public int current_connections;
            public int max_allowed_connections;
            public string registered;
            public string server_path;
            public string databases_path;
        }
        #endregion

        #region Wwise API Import Structures
        /// <summary>
        /// Has no StructLayout attribute, so sequential layout and the default Ansi charset apply.
        /// Each ByValTStr field is an inline buffer of SizeConst characters including the
        /// terminator, and longer strings are truncated to fit.
        /// </summary>
        public struct MyImportingObject   // structure
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string guid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string path;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public string metadata;
        }

        public struct MyProjectInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string filePath;

            /// <summary>
            /// Marshals as a 4-byte Win32 BOOL, not a 1-byte value.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool isDirty;
        }

        public struct MyObject
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string guid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string type;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string path;

            [MarshalAs(UnmanagedType.Bool)]
            public bool isMusicSegment;
        }

        public struct MyProperty
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string guid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
            public string name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
            public string value;
        }

        public struct MyCreateObject   // structure
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string parent;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string return_guid;
        }
        #endregion

        #region Private Fields
        private static object _syncLock = new Object();
        private static readonly object _syncRoot = new object();
        #endregion

        public static IList<MountedVolume> volumes = new List<MountedVolume>();

        /// <summary>
        /// Unnamed and created unowned, so this mutex is local to the process and must be acquired
        /// before use.
        /// </summary>
        public static System.Threading.Mutex NuendoLockInput = new System.Threading.Mutex();

        public static System.Threading.Mutex ReaperLockInput = new System.Threading.Mutex();
        public static String ReaperProject = "";

        public static String ProToolsProject = "";

        public static String PProProject = "";
        public static System.Threading.Mutex PProLockInput = new System.Threading.Mutex();

        public static bool isLibSaveComplete = true;

        public static bool isWwiseUpdated = false;
        public static bool isWwiseSaveComplete = true;

        public delegate void SaveLibFileCallback(bool close);

        /// <summary>
        /// All entries are lowercase and include the leading dot.
        /// </summary>
        public static string[] soundExtensions = { ".wav", ".mp3", ".ogg", ".aif", ".aiff", ".bwf", ".wma", ".wmv", ".m4a", ".mp4", ".aac", ".flac" };

        private delegate void ClosePleaseWaitWindow();

        private delegate void UpdateImportLabelDelegate(String content);

        private delegate void VisibleImportGridDelegate(bool visible);

        private delegate void TAIsActivatedDelegate();

        private delegate void UpdateResultDatatable(DataTable _temptable);

        private delegate void UpdateWaveFormLabelDelegate(String content);

        #region DependencyProperties
        /// <summary>
        /// The key stays private, so only this class can set IsLaunched through SetValue with the
        /// key. The default is false. Every set goes through the coerce callback and then the
        /// change callback.
        /// </summary>
        private static readonly DependencyPropertyKey IsLaunchedPropertyKey = DependencyProperty.RegisterReadOnly("IsLaunched", typeof(bool),
                                                                                                                  typeof(WindowMain), new PropertyMetadata(false, OnIsLaunchedPropertyChanged, 
                                                                                                                  OnIsLaunchedCoerceValueCallback));
        /// <summary>
        /// Public read-only identifier: outside code can read IsLaunched and bind to it but cannot
        /// set it.
        /// </summary>
        public static readonly DependencyProperty IsLaunchedProperty = IsLaunchedPropertyKey.DependencyProperty;
        #endregion

        #region SearchForCPM
        private class SearchParamForCPM
        {
            public string f1;
            public string v1;

            public string f2;
            public string v2;

            public string f3;
            public string v3;

            public string f4;
            public string v4;

            public string cat_subcat_str;
        }
        #endregion


        #region IsLaunched

        private static void OnIsLaunchedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Logs every change of the effective value, including changes forced by coercion.
            Utils.LogWrite(LogEventType.Information, "IsLaunched: " + e.NewValue);
        }

        /// <summary>
        /// IsLaunched stays false until the window is loaded.
        /// </summary>
        private static object OnIsLaunchedCoerceValueCallback(DependencyObject d, object baseValue)
        {
            // Setting IsLaunched to true before the window's Loaded state is reached still yields
            // false. Once IsLoaded is true, the value is passed through unchanged.
            WindowMain window = d as WindowMain;
            if (window != null && !window.IsLoaded)
                return false;
            return baseValue;
        }

        #endregion IsLaunched

    }
}
