using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using ElveZo;

namespace ElveZo
{
    /// <summary>
    /// The default constructor fills empty strings and the current time, so no field is ever null.
    /// </summary>
    public class UserItem
    {
        public string sMacAdress;
        public DateTime dExpriredDate;
        public string sEmail;
        public string sComment;

        public UserItem()
        {
            sMacAdress = "";
            dExpriredDate = DateTime.Now;
            sEmail = "";
            sComment = "";
        }

        public UserItem(string MacAdress, DateTime ExpriredDate, string Email, string Comment)
        {
            sMacAdress = MacAdress;
            dExpriredDate = ExpriredDate;
            sEmail = Email;
            sComment = Comment;
        }
    }

    public class MountedVolume
    {
        public string Drive { get; set; }
        public string Serial { get; set; }
        public DriveType Type { get; set; }

        /// <summary>
        /// Only the first character of drive is passed to the serial lookup, e.g. "C:\" becomes
        /// "C". An empty drive string throws.
        /// </summary>
        public MountedVolume(string drive, DriveType type)
        {
            Drive = drive;
            Serial = Utils.GetVolumeSerialNumber(drive.Substring(0, 1));
            Type = type;
        }
    }

    public enum LogEventType
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Helpers shared by the whole program: the Debug.log, paths and file kinds, the name clean-ups of
    /// the rename rules and time strings. The wave header and ID3 cover helpers are in the other
    /// parts of this class (UtilsWave.cs, UtilsID3.cs, UtilsRename.cs).
    /// </summary>
    public static partial class Utils
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// Debug.log in the program's documents folder, the file the messages point users to.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElveZo 5.x", "Debug.log");
            }
        }

        /// <summary>
        /// Writes one line to Debug.log and to the debugger output. Logging never throws: a log
        /// that cannot be written is skipped. Nothing is written while the documents folder of the
        /// program does not exist yet.
        /// </summary>
        public static void LogWrite(LogEventType type, string message)
        {
            System.Diagnostics.Debug.WriteLine(string.Format("{0}: {1}", type, message));
            FileLogWrite(type, message);
        }

        /// <summary>
        /// Writes one line to Debug.log only: "yyyy-MM-dd HH:mm:ss.fff [Type] message".
        /// </summary>
        public static void FileLogWrite(LogEventType type, string message)
        {
            try
            {
                string path = LogFilePath;
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                    return;
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine);
                lock (logLock)
                {
                    File.AppendAllText(path, line);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shortens a path for a label: the start and the end are kept and the middle becomes
        /// "...", so the result is at most maxLen characters long.
        /// </summary>
        public static string TruncatePath(string path, int maxLen)
        {
            if (path == null || path.Length <= maxLen || maxLen < 5)
                return path;
            int tail = (maxLen - 3) / 2;
            int head = maxLen - 3 - tail;
            return path.Substring(0, head) + "..." + path.Substring(path.Length - tail);
        }

        /// <summary>
        /// A new, unused file name in the program's temporary folder under the roaming AppData
        /// folder (the folder is created). The file itself is not created; callers change its
        /// extension first.
        /// </summary>
        public static string GetTempFileName()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElveZo Inc", "Temp");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception e)
            {
                LogWrite(LogEventType.Error, "GetTempFileName: " + e.Message);
            }
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
        }

        private static bool HasExtension(string file, params string[] extensions)
        {
            if (string.IsNullOrEmpty(file))
                return false;
            string ext;
            try
            {
                ext = Path.GetExtension(file.Trim());
            }
            catch (ArgumentException)
            {
                return false;
            }
            foreach (string e in extensions)
            {
                if (string.Compare(ext, e, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            return false;
        }

        public static bool isWaveFile(string file)
        {
            return HasExtension(file, ".wav", ".bwf");
        }

        public static bool isAiffFile(string file)
        {
            return HasExtension(file, ".aif", ".aiff", ".aifc");
        }

        public static bool isMP3File(string file)
        {
            return HasExtension(file, ".mp3");
        }

        public static bool isFlacFile(string file)
        {
            return HasExtension(file, ".flac");
        }

        /// <summary>
        /// PCM files: WAV and AIFF.
        /// </summary>
        public static bool isUnCompressedFile(string file)
        {
            return isWaveFile(file) || isAiffFile(file);
        }

        /// <summary>
        /// The last segment of a web path, e.g. "kick.wav" for "https://host/packs/kick.wav".
        /// </summary>
        public static string getFileNameFromHttpPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            string p = path.Replace("\\", "/");
            int i = p.LastIndexOf('/');
            return i < 0 ? p : p.Substring(i + 1);
        }

        /// <summary>
        /// The web folder including its closing '/', e.g. "https://host/packs/" for
        /// "https://host/packs/kick.wav", so a file name can be appended directly.
        /// </summary>
        public static string getDirectoryFromHttpPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            string p = path.Replace("\\", "/");
            int i = p.LastIndexOf('/');
            return i < 0 ? "" : p.Substring(0, i + 1);
        }

        /// <summary>
        /// Long paths need Windows 10 version 1607 (build 14393) or later.
        /// </summary>
        public static bool isLongPathsSupported
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;
                return os.Platform == PlatformID.Win32NT && os.Version >= new Version(10, 0, 14393);
            }
        }

        /// <summary>
        /// Whether Windows has long paths switched on (LongPathsEnabled = 1 under
        /// HKLM\SYSTEM\CurrentControlSet\Control\FileSystem).
        /// </summary>
        public static bool longPathsEnabled
        {
            get
            {
                try
                {
                    object v = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\FileSystem", "LongPathsEnabled", 0);
                    return v is int && (int)v == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        /// <summary>
        /// The serial number of the volume mounted at the drive letter ("C" or "C:"), as a signed
        /// decimal int (the form WindowDriveReMapping parses), or "" when it cannot be read.
        /// </summary>
        public static string GetVolumeSerialNumber(string driveLetter)
        {
            try
            {
                string root = driveLetter.TrimEnd('\\', ':') + ":\\";
                uint serial, maxLen, flags;
                if (GetVolumeInformation(root, null, 0, out serial, out maxLen, out flags, null, 0))
                    return ((int)serial).ToString();
            }
            catch (Exception e)
            {
                LogWrite(LogEventType.Warning, "GetVolumeSerialNumber: " + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Removes the characters a file name cannot hold.
        /// </summary>
        public static string StripIllegals(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            char[] illegal = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (Array.IndexOf(illegal, c) < 0 && c != '\\' && c != '/' && c != ':' && c != '*' && c != '?' && c != '"' && c != '<' && c != '>' && c != '|')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private static readonly Regex splitExtension = new Regex(@"\.(L|R|C|Lf|Lfe|LFE|Ls|Rs|Lc|Rc|Cs|Lsr|Rsr|Lss|Rss|S|M)$");

        /// <summary>
        /// Removes the channel ending that split mono files carry (".L", ".R", ".C", ".Lfe", ".Ls",
        /// ".Rs", …), so "rain.L" becomes "rain" before a new channel tag is added.
        /// </summary>
        public static string StripSplitExtensions(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            return splitExtension.Replace(name, "");
        }

        /// <summary>
        /// Removes accents: "Café Über" becomes "Cafe Uber".
        /// </summary>
        public static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            string normalized = text.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Keeps the first occurrence of each word (compared without case): "Door door slam Door"
        /// becomes "Door slam".
        /// </summary>
        public static string RemoveDuplicateWords(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> words = new List<string>();
            foreach (string w in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (seen.Add(w))
                    words.Add(w);
            }
            return string.Join(" ", words);
        }

        /// <summary>
        /// Upper-cases the first letter of every word and leaves the rest as it is.
        /// </summary>
        public static string CapitalizeWords(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            char[] chars = text.ToCharArray();
            bool start = true;
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsWhiteSpace(chars[i]))
                {
                    start = true;
                }
                else
                {
                    if (start)
                        chars[i] = char.ToUpper(chars[i]);
                    start = false;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// De-caps and re-caps: "DOOR SLAM heavy" becomes "Door Slam Heavy".
        /// </summary>
        public static string DecapRecap(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return CapitalizeWords(text.ToLower());
        }

        /// <summary>
        /// Keeps letters, digits and white space.
        /// </summary>
        public static string RemoveNonAlphaNumeric(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string RemoveNonAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c < 128)
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string RemoveNumbers(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (!char.IsDigit(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string RemoveSpaces(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return text.Replace(" ", "");
        }

        /// <summary>
        /// Seconds as a duration for the grids: "m:ss" under an hour ("2:05"), "h:mm:ss" above
        /// ("1:02:05").
        /// </summary>
        public static string StringTime(long seconds)
        {
            if (seconds < 0)
                seconds = 0;
            long h = seconds / 3600;
            long m = (seconds % 3600) / 60;
            long s = seconds % 60;
            if (h > 0)
                return string.Format("{0}:{1:00}:{2:00}", h, m, s);
            return string.Format("{0}:{1:00}", m, s);
        }

        /// <summary>
        /// Seconds since midnight as a time-of-day timecode "hh:mm:ss" (hours wrap at 24).
        /// </summary>
        public static string StringTime2(long seconds)
        {
            if (seconds < 0)
                seconds = 0;
            long h = (seconds / 3600) % 24;
            long m = (seconds % 3600) / 60;
            long s = seconds % 60;
            return string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
        }

        /// <summary>
        /// Seconds as "hh:mm:ss" for exported text files (hours do not wrap).
        /// </summary>
        public static string StringTimeForExport(long seconds)
        {
            if (seconds < 0)
                seconds = 0;
            long h = seconds / 3600;
            long m = (seconds % 3600) / 60;
            long s = seconds % 60;
            return string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
        }
    }
}
