/*
 * Starts the WPF application as a single instance and holds the helpers its main window uses for
 * grid commands and window messages. Main asks SingleInstance<App> whether this process is the
 * first one. Only then does it set the data grid license, build App, install ID3 frames, run the
 * message loop and clean up. The App constructor sets tooltip timing and hooks three
 * unhandled-exception sources. DetailsGridContextMenuCommands reads the selected Field/Value row
 * of WindowMain.self.dgdDetails and hands it to WindowMain. EnumWindows collects window handles
 * through user32 callbacks, and PTRegionSpotter sends an XML spot request to another window
 * through WM_COPYDATA.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Shell;
using Xceed.Wpf.DataGrid;
using DataRow = System.Data.DataRow;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// OverrideMetadata can be called only once per type, so App must be constructed only once
        /// per process, as Main does.
        /// </summary>
        public App()
        {
            // Tooltips on every FrameworkElement-derived type stay visible for 3000 ms.
            ToolTipService.ShowDurationProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(3000));

            // Tooltips wait 1000 ms before they appear.
            ToolTipService.InitialShowDelayProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(1000));

            ToolTipService.IsEnabledProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(true));


            // Exception Handling
            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) => LogUnhandledException(
                    (Exception)e.ExceptionObject,
                    "AppDomain.CurrentDomain.UnhandledException");

            // Setting Handled stops the dispatcher from ending the process after an exception on
            // the UI thread, so the application keeps running.
            DispatcherUnhandledException +=
                (s, e) =>
                {
                    LogUnhandledException(e.Exception,
                        "Application.Current.DispatcherUnhandledException");
                    e.Handled = true;
                };

            // SetObserved marks the faulted task's exception as observed, so the runtime's
            // escalation policy does not treat it as unhandled.
            TaskScheduler.UnobservedTaskException +=
                (s, e) =>
                {
                    LogUnhandledException(e.Exception,
                        "TaskScheduler.UnobservedTaskException");
                    e.SetObserved();
                };
        }

        /// <summary>
        /// Starts with a message that names the event source, then replaces it with one that names
        /// the executing assembly and its version. Any exception thrown while reading the assembly
        /// name is caught inside the handler.
        /// </summary>
        void LogUnhandledException(Exception exception, string source)
        {
            string message = $"Unhandled exception ({source})";
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName();
                message = $"Unhandled exception in {assemblyName.Name} v{assemblyName.Version}";


            }
            catch (Exception ex)
            {

            }
            finally
            {

            }
        }

        /// <summary>
        /// Identifier passed to SingleInstance&lt;App&gt;; a launch that finds it already claimed
        /// does not start the UI.
        /// </summary>
        const string Unique = "ElveZo_LLC_Instance";

        /// <summary>
        /// WPF requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                // Returns false in a later launch, which then falls through and exits without
                // creating App.
                if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
                {
                    // Intialise datagrid license key
                    Licenser.LicenseKey = "YOUR_XCEED_LICENSE_KEY";

                    var app = new App();
                    app.InitializeComponent();

                    // Runs once per process, after the App resources load and before the message
                    // loop starts.
                    AHD.ID3.FramesManager.InstallFrames();

                    // Run blocks until the application shuts down, so Cleanup runs only after
                    // that.
                    app.Run();

                    // Allow single instance code to perform cleanup operations
                    SingleInstance<App>.Cleanup();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Passes the arguments of a later launch to the main window and always reports them as
        /// handled. It dereferences WindowMain.self, so it depends on the main window already
        /// existing.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            WindowMain.self.RecallWwiseObjectFromWwise(args);
            return true;
        }
    }

    /// <summary>
    /// Plain data holder with a name, a path and a type string.
    /// </summary>
    public class cmbDBHotSwapItem
    {
        public string Name { get;set;}
        public string Path { get; set; }
        public string type { get; set; }
        
    }



    /// <summary>
    /// Holds four RoutedUICommands for the details grid's context menu, each with Executed and
    /// CanExecute handlers. Every CanExecute handler here always allows execution.
    /// </summary>
    public class DetailsGridContextMenuCommands
    {
        /// <summary>
        /// The static constructor creates each command once, with this class as its owner type.
        /// Note that CreateGroupWith is registered under the name CreateGroup.
        /// </summary>
        static DetailsGridContextMenuCommands()
        {
            _RemoveEntitiesWith = new RoutedUICommand("Remove Entities With", "RemoveEntitiesWith", typeof(DetailsGridContextMenuCommands));
            _SearchEntitiesWith = new RoutedUICommand("Search Entities With", "SearchEntitiesWith", typeof(DetailsGridContextMenuCommands));
            _CopyValue = new RoutedUICommand("Copy Value", "CopyValue", typeof(DetailsGridContextMenuCommands));
            _CreateGroupWith = new RoutedUICommand("Create Group", "CreateGroup", typeof(DetailsGridContextMenuCommands));
       

        }

        private static RoutedUICommand _RemoveEntitiesWith;
        private static RoutedUICommand _SearchEntitiesWith;
        private static RoutedUICommand _CopyValue;
        private static RoutedUICommand _CreateGroupWith;
        
        public static RoutedUICommand RemoveEntitiesWith
        {
            get { return _RemoveEntitiesWith; }
        }

        public static RoutedUICommand SearchEntitiesWith
        {
            get { return _SearchEntitiesWith; }
        }
        public static RoutedUICommand CreateGroupWith
        {
            get { return _CreateGroupWith; }
        }

       

        /// <summary>
        /// Reads the Field and Value columns of the row selected in dgdDetails. A null selection
        /// returns early, and the direct cast expects the grid's items to be DataRowView. For
        /// example, a row whose Field is "start" or "length" returns without calling
        /// RemoveEntitiesWith, because CompareTo returns 0 only for an equal string.
        /// </summary>
        public static void RemoveEntitiesWith_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            var del = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (del == null) return;
            DataRow dr = del.Row;
            string field = dr["Field"].ToString();
            string value = dr["Value"].ToString();
            if (field.CompareTo("start") == 0 || field.CompareTo("length") == 0) return;

            WindowMain.self.RemoveEntitiesWith(field, value); 
        }

        public static void RemoveEntitiesWith_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Uses the same selection and the same start/length exclusion as
        /// RemoveEntitiesWith_Executed before it delegates to the window's search.
        /// </summary>
        public static void SearchEntitiesWith_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            var del = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (del == null) return;
            DataRow dr = del.Row;
            string field = dr["Field"].ToString();
            string value = dr["Value"].ToString();
            if (field.CompareTo("start") == 0 || field.CompareTo("length") == 0) return;

            WindowMain.self.SearchEntitiesWith(field, value);
        }

        public static void SearchEntitiesWith_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Copies only the Value column text, and no field is excluded, unlike remove and search.
        /// </summary>
        public static void CopyValue_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            var del = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (del == null) return;
            DataRow dr = del.Row;
            string value = dr["Value"].ToString();
            Clipboard.SetDataObject(value);
            return;
            
        }

        public static RoutedUICommand CopyValue { get { return _CopyValue; } }
        public static void CopyValue_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public static void CreateGroupWith_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Unlike remove and search, this passes start and length rows through as well.
        /// </summary>
        public static void CreateGroupWith_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            var del = (DataRowView)WindowMain.self.dgdDetails.SelectedItem;
            if (del == null) return;
            DataRow dr = del.Row;
            string field = dr["Field"].ToString();
            string value = dr["Value"].ToString();

            WindowMain.self.CreateGroupWith(field, value);
        }
    }

    /// <summary>
    /// Collects window handles by giving user32 a managed callback. Each GetWindows call replaces
    /// Items with a fresh collection, holding either top-level windows or the children of
    /// hWndParent.
    /// </summary>
    public class EnumWindows
    {
        private EnumWindowsCollection items;

        public EnumWindowsCollection Items
        {
            get { return items; }
        }

        public void GetWindows()
        {
            items = new EnumWindowsCollection();
            // The delegate is created inline, which is enough because EnumWindows calls it
            // synchronously during this call.
            UnManagedMethods.EnumWindows(
                new EnumWindowsProc(WindowEnum),
                0);
        }

        public void GetWindows(IntPtr hWndParent)
        {
            items = new EnumWindowsCollection();
            UnManagedMethods.EnumChildWindows(
                hWndParent,
                new EnumWindowsProc(WindowEnum),
                0);
        }


        /// <summary>
        /// Turns OnWindowEnum's bool into the nonzero or zero result that user32 expects; returning
        /// 0 stops the enumeration.
        /// </summary>
        private int WindowEnum(IntPtr hWnd, int lParam)
        {
            if (OnWindowEnum(hWnd))
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Subclasses can override this to filter handles, and returning false ends the enumeration
        /// after the current handle. The base version adds every handle and keeps going.
        /// </summary>
        protected virtual bool OnWindowEnum(IntPtr hWnd)
        {
            items.Add(hWnd);

            return true;
        }

        private class UnManagedMethods
        {
            [System.Runtime.InteropServices.DllImport("user32")]
            public static extern int EnumWindows(
                EnumWindowsProc lpEnumFunc,
                int lParam);

            [System.Runtime.InteropServices.DllImport("user32")]
            public static extern int EnumChildWindows(
                IntPtr hWndParent,
                EnumWindowsProc lpEnumFunc,
                int lParam);
        }

        private delegate int EnumWindowsProc(
            IntPtr hwnd,
            int lParam);
    }

    /// <summary>
    /// Outside callers can only read this collection. Add wraps each handle in an EnumWindowsItem,
    /// and the indexer casts the stored items back.
    /// </summary>
    public class EnumWindowsCollection :
        System.Collections.ReadOnlyCollectionBase
    {
        public void Add(IntPtr hWnd)
        {
            EnumWindowsItem i = new EnumWindowsItem(hWnd);
            InnerList.Add(i);
        }

        public EnumWindowsItem this[int index]
        {
            get
            {
                return (EnumWindowsItem)InnerList[index];
            }
        }
    }

    /// <summary>
    /// Stores a file name and the region's start and stop samples when constructed. Spot sends
    /// them, along with placement values, as an XML request to the window with class
    /// ptOpenWindowClass and title ptOpenWindow.
    /// </summary>
    public class PTRegionSpotter
    {
        /// <summary>
        /// 74 is the Win32 WM_COPYDATA message number (0x4A).
        /// </summary>
        public const int WM_COPYDATA = 74;

        private string filename;
        private long regionStart;
        private long regionStop;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        public PTRegionSpotter(string fileName, long regionStartSample, long regionStopSample)
        {
            filename = fileName;
            regionStart = regionStartSample;
            regionStop = regionStopSample;
        }

        /// <summary>
        /// Pins the object, reads its address as a 32- or 64-bit number to match IntPtr.Size, then
        /// frees the handle. It returns -1 when the pointer size is neither 4 nor 8.
        /// </summary>
        public long VarPtr(object e)
        {
            GCHandle GC = GCHandle.Alloc(e, GCHandleType.Pinned);
            long ret = -1;
            if (IntPtr.Size == 4)
            {
                ret = GC.AddrOfPinnedObject().ToInt32();
            }
            else if (IntPtr.Size == 8)
            {
                ret = GC.AddrOfPinnedObject().ToInt64();
            }
            GC.Free();
            return (ret);
        }

        /// <summary>
        /// Returns true only when the target window exists and its WM_COPYDATA handler returns a
        /// nonzero value. Any exception gives false.
        /// </summary>
        public bool Spot(short trackOffset, long sampleLoc, short stream, string desc)
        {
            try
            {
                #region Build PT Region Spotter request string

                // Every request sends these two values unchanged.
                short trackNum = -99;
                short frameFormat = 0;


                int fieldMaxLength = 248; // PT max name length in UTF8 bytes (a UTF8 code unit is typically 1 byte but may be 2 - 4 bytes, depending on the text)
                                          // To ensure protools doesn't crash (sometimes) if the string is too long, ensure the max len is truncated here.
                if (!string.IsNullOrEmpty(desc) && desc.Length > fieldMaxLength)
                {
                    //we don't know how many bytes the UTF 8 are so this isn't perfect
                    desc = desc.Substring(0, fieldMaxLength);
                }


                // SecurityElement.Escape replaces &, <, >, quotes and apostrophes in the file name
                // and description with XML entities, so the values cannot break the markup.
                string regionRequest = "" + "" +
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "\r\n" +
                    "<request>" + "\r\n" +
                    "    <action>spotRegion</action>" + "\r\n" +
                    "    " + "<file>" + SecurityElement.Escape(filename) + "</file>" + "\r\n" +
                    "    <trackNum>" + trackNum.ToString() + "</trackNum>" + "\r\n" +
                    "    <frameFormat>" + frameFormat.ToString() + "</frameFormat>" + "\r\n" +
                    "    <trackOffset>" + trackOffset.ToString() + "</trackOffset>" + "\r\n" +
                    "    <sampleLoc>" + sampleLoc.ToString() + "</sampleLoc>" + "\r\n" +
                    "    <stream>" + stream.ToString() + "</stream>" + "\r\n" +
                    "    <region>"

                    + "\n"
                    + "\n"
                    + "        <start>" + regionStart.ToString() + "</start>" + "\r\n" +
                    "        <stop>" + regionStop.ToString() + "</stop>" + "\r\n" +
                    "        <name>" + SecurityElement.Escape(desc) + "</name>" + "\r\n" +
                    "    </region>" + "\r\n" +
                    "</request>" + "\r\n";

                #endregion

                #region Send command to Pro Tools

                // FindWindow returns 0 when no window matches, and then nothing is sent.
                int hWnd = FindWindow("ptOpenWindowClass", "ptOpenWindow");

                if (hWnd > 0)
                {


                    // The request is first encoded in the system default code page, and those
                    // bytes are then converted to UTF-8. cbData receives the resulting byte count,
                    // not the string length.
                    byte[] heirembyte = Encoding.Convert(Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(regionRequest));

                    int len = heirembyte.Length;
                    long byteArrayPointer = VarPtr(heirembyte);

                    long retVlue = 0;

                    // If VarPtr returned -1, nothing is sent and retVlue stays 0, so Spot returns
                    // false.
                    if (byteArrayPointer >= 0)
                    {
                        // The COPYDATASTRUCT layout differs with process bitness, so the struct
                        // chosen matches IntPtr.Size. Both branches put the same dwData value.
                        if (IntPtr.Size == 4)
                        {
                            var dataStruct = new COPYDATASTRUCT();
                            dataStruct.dwData = 1481460818;
                            dataStruct.lpData = (int)byteArrayPointer;
                            dataStruct.cbData = len;
                            retVlue = SendMessage(new IntPtr(hWnd), WM_COPYDATA, new IntPtr(0), new IntPtr((int)VarPtr(dataStruct))).ToInt32();

                        }
                        else if (IntPtr.Size == 8)
                        {
                            var dataStruct = new COPYDATASTRUCT64();
                            dataStruct.dwData = 1481460818;
                            dataStruct.lpData = (long)byteArrayPointer;
                            dataStruct.cbData = len;
                            retVlue = SendMessage(new IntPtr(hWnd), WM_COPYDATA, new IntPtr(0), new IntPtr(VarPtr(dataStruct))).ToInt64();

                        }

                    }

                    // SendMessage returns whatever the receiving handler returned, and zero is
                    // treated as failure.
                    return retVlue == 0 ? false : true;

                }
                else
                {
                    return false;
                }
                #endregion
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }

}
