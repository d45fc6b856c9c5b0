using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ElveZo
{
    /// <summary>
    /// Constants and native bindings for the cubeSQL.dll client library; every import uses the
    /// Cdecl calling convention.
    /// </summary>
    public class CubeSQL
    {
        /*
         ** The following constants are used as return code in send and query functions
         */

        public const  int kDEFAULT_PORT = 4430;
        public const  int kDEFAULT_TIMEOUT = 12;

        public const  int kNOERR        =  0;	/* no error */
        public const  int kERR          = -1;   /* general error */
        public const  int kMEMORY_ERROR = -2;	/* memory allocation error */
        public const  int kPARAMETER_ERROR = -3;/* wrong arguments passed to function */
        public const  int kPROTOCOL_ERROR  = -4;/* connection protocol error */
        public const  int kZLIB_ERROR      = -5;/* compression error */
        public const  int kSSL_ERROR       = -6;/* SSL error */
        public const  int kSSL_CERT_ERROR  = -7;/* SSL certificate error */

        /*
         ** The following constants are used in the connection functions as the encryption parameter
         */
        public const  int kAESNONE = 0;   /* used for first access to obtain salt */
        public const  int kAES128  = 2;	  /* use AES128 bit encryption */
        public const  int kAES192  = 3;   /* use AES192 bit encryption */
        public const  int kAES256  = 4;	  /* use AES256 bit encryption */
        /// <summary>
        /// kSSL is a flag bit: 8 ORed with kAES128 (2) gives kSSL_AES128 (10), and likewise 8|3
        /// gives 11 and 8|4 gives 12.
        /// </summary>
        public const  int kSSL     = 8;	  /* when ORed with other constants switch on SSL encryption */
        public const  int kSSL_AES128 = 10;  /* use AES128 bit encryption */
        public const  int kSSL_AES192 = 11;  /* use AES192 bit encryption */
        public const  int kSSL_AES256 = 12;	 /* use AES256 bit encryption */

        public const  int kTRUE  = 1;	/* used to bind boolean value to vm */
        public const  int kFALSE = 0;	/* used to bind boolean value to vm */

        /*
         ** The following constants are used in the the kCUBESQL_BIND_ functions to set the value of a ? parameter in a virtual machine
         */
        public const  int kBIND_INTEGER  = 1;
        public const  int kBIND_DOUBLE   = 2;
        public const  int kBIND_TEXT     = 3;
        public const  int kBIND_BLOB     = 4;
        public const  int kBIND_NULL     = 5;
        public const  int kBIND_INT64    = 8;
        public const  int kBIND_ZEROBLOB = 9;

        /// <summary>
        /// These negative values are passed as the index to CursorSeek to move relative to the
        /// current row instead of to an absolute row.
        /// </summary>
        public const  int kCUBESQL_SEEKNEXT    = -2;
        public const  int kCUBESQL_SEEKFIRST   = -3;
        public const  int kCUBESQL_SEEKLAST    = -4;
        public const  int kCUBESQL_SEEKPREV    = -5;
         
        /*
         ** To get the type of a column
         */
        public const  int TYPE_None			= 0;
        public const  int TYPE_Integer		= 1;
        public const  int TYPE_Float		= 2;
        public const  int TYPE_Text			= 3;
        public const  int TYPE_Blob			= 4;
        public const  int TYPE_Boolean		= 5;
        public const  int TYPE_Date			= 6;
        public const  int TYPE_Time			= 7;
        public const  int TYPE_Timestamp	= 8;
        public const  int TYPE_Currency		= 9;
             
        /*
         ** The following are used in the CursorColumnName, CursorCurrowid & CursorColumnTable functions
         */
        public const  int kCUBESQL_COLNAME     = 0;
        /// <summary>
        /// The negative values select the current row id or the column's table instead of a column
        /// name.
        /// </summary>
        public const  int kCUBESQL_CURROW      = -1;
        public const  int kCUBESQL_COLTABLE    = -2;
        
        /*
         ** PUBLIC FUNCTIONS
         */

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Connect([MarshalAs(UnmanagedType.LPStr)] string host, int port, [MarshalAs(UnmanagedType.LPStr)] string user, [MarshalAs(UnmanagedType.LPStr)] string password, int timeout, int encryption, ref int id);

        /// <summary>
        /// The string parameters below use LPStr marshaling, so managed strings are converted to
        /// the system ANSI code page, not UTF-8; text outside that code page may not arrive intact.
        /// </summary>
        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetDatabase(int dbId, [MarshalAs(UnmanagedType.LPStr)] string dbname);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Disconnect();

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Execute(int dbId, [MarshalAs(UnmanagedType.LPStr)] string sql);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 Changes(int dbId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Bind(int dbId, [MarshalAs(UnmanagedType.LPStr)] string sql, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] colvalue, IntPtr colsize, IntPtr coltype, int ncols);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Ping(int dbId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Cancel(int dbId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Commit(int dbId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rollback(int dbId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Errcode(int dbId);

        /// <summary>
        /// The message comes back as a native pointer; Utf8PtrToString turns it into a managed
        /// string.
        /// </summary>
        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Errmsg(int dbId);

        //CURSOR FUNCTIONS
        //*****************

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Select(int dbId,[MarshalAs(UnmanagedType.LPStr)] string sql);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CursorNumRows(int dbId, int cursorId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CursorNumColumns(int dbId, int cursorId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CursorCurrentRow(int dbId, int cursorId);

        /// <summary>
        /// When no index is given, the cursor moves to the next row.
        /// </summary>
        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CursorSeek(int dbId, int cursorId, int index = kCUBESQL_SEEKNEXT );

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CursorIsEOF(int dbId, int cursorId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CursorColumntype(int dbId, int cursorId, int index);
        
        /// <summary>
        /// This returns a native pointer, not a string; text fields can be read with
        /// Utf8PtrToString.
        /// </summary>
        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CursorField(int dbId, int cursorId, int row, int column, int len = 0);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 CursorRowid(int dbId, int cursorId, int row);

        /// <summary>
        /// The default value is what the call is given to fall back on for the field; with no
        /// argument it is zero.
        /// </summary>
        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 CursorInt64(int dbId, int cursorId, int row, int column, Int64 default_value = 0);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CursorInt(int dbId, int cursorId, int row, int column, int default_value = 0);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern double CursorDouble(int dbId, int cursorId, int row, int column , double default_value = 0.0);

        /// <summary>
        /// Returns a pointer into native memory; convert it with Utf8PtrToString.
        /// </summary>
        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CursorCstring(int dbId, int cursorId, int row, int column);

        /// <summary>
        /// After this call the cursor id should not be used again.
        /// </summary>
        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CursorFree(int dbId, int cursorId);

        //Virtual Machine functions to read BLOB in chunk
        //*****************************************

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMPrepare(int dbId,[MarshalAs(UnmanagedType.LPStr)] string sql);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMBindInt(int dbId, int vmId, int index, int value);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMBindDouble (int dbId, int vmId, int index, double value);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMBindText(int dbId, int vmId, int index, [MarshalAs(UnmanagedType.LPStr)] string value, int len);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMBindNull(int dbId, int vmId, int index);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMBindInt64(int dbId, int vmId, int index, Int64 value);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMExecute(int dbId, int vmId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMSelect(int dbId, int vmId);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VMClose(int dbId, int vmId);

        /*
         ** Upload a database onto the target server.
         ** Requires authentication (to perform the upload you must supply an administrator password)
         */

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetUploadCallback(upload_function aCallback);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Upload(int dbId,[MarshalAs(UnmanagedType.LPStr)] string sourcedbpath,[MarshalAs(UnmanagedType.LPStr)] string targetdbname);

        [DllImport("cubeSQL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CancelUpload(int dbId);
        
        /// <summary>
        /// SetLastError is enabled so Marshal.GetLastWin32Error can report why the conversion
        /// failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int MultiByteToWideChar(int codepage, int flags, IntPtr utf8, int utf8len, StringBuilder buffer, int buflen);

        [DllImport("kernel32.dll")]
        private static extern int WideCharToMultiByte(
        UInt32 CodePage,
        UInt32 dwFlags,
        [MarshalAs(UnmanagedType.LPWStr)]
        string lpWideCharStr,
        int cchWideChar,
        [MarshalAs(UnmanagedType.LPStr), Out]
        StringBuilder lpMultiByteStr,
        int cbMultiByte,
        IntPtr lpDefaultChar,
        IntPtr lpUsedDefaultChar);

        /// <summary>
        /// Converts a NUL-terminated UTF-8 buffer from native code into a .NET string; a null
        /// pointer gives an empty string.
        /// </summary>
        public static string Utf8PtrToString(IntPtr utf8)
        {
            if (utf8 == IntPtr.Zero)
                return "";
            // 65001 is the Windows code page number for UTF-8.
            const int CP_UTF8 = 65001;
            // The first call with a null buffer only measures; passing -1 as the length makes it
            // read up to and including the terminating NUL, so the count includes the NUL. For
            // example the bytes "abc" plus NUL give 4.
            int utf16len = MultiByteToWideChar(CP_UTF8, 0, utf8, -1, null, 0);
            // A zero result means the conversion failed, for example on invalid input, so the
            // Win32 error is raised instead of returning a partial string.
            if (utf16len == 0)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            StringBuilder sb = new StringBuilder(utf16len);
            // The second call fills the buffer using the length measured above.
            utf16len = MultiByteToWideChar(CP_UTF8, 0, utf8, -1, sb, utf16len);
            return sb.ToString();
        }

        /// <summary>
        /// Round-trips a .NET string through UTF-8 conversion using Windows; null and empty input
        /// both return an empty string.
        /// </summary>
        public static string Utf16ToUtf8(string utf16String)
        {
            /**************************************************************
            * Every .NET string will store text with UTF16 encoding, known
            * as Encoding.Unicode. Other applications may consider UTF16 as
            * UCS2. However, it is possible with .NET strings to contain
            * characters that UCS2 doesn't understand, like surrogate pairs
            * and diacritics. This makes UTF16 a better choice over UCS2 or
            * even UTF32.
            *************************************************************/

            // Convert .NET UTF16 string to UTF8 string
            if (utf16String == null)
            {
                return string.Empty;
            }
            if (utf16String.Length == 0)
            {
                return string.Empty;
            }
            // This sizing call passes the exact length, so the count excludes any NUL; e.g. "abc"
            // measures 3 bytes.
            int nchars = WideCharToMultiByte(Convert.ToUInt32(Encoding.UTF8.CodePage), 0, utf16String, utf16String.Length, null, 0, IntPtr.Zero, IntPtr.Zero);
            // A count of 0 means failure, in which case an empty string is returned.
            if (nchars > 0)
            {
                StringBuilder buff = new StringBuilder(nchars + 1);
                // This call passes -1, so it converts through the terminating NUL, which needs one
                // more byte than was measured.
                WideCharToMultiByte(Convert.ToUInt32(Encoding.UTF8.CodePage), 0, utf16String, -1, buff, nchars + 1, IntPtr.Zero, IntPtr.Zero);
                return buff.ToString();
            }
            return string.Empty;
        }
    }
}
