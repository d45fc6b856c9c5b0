using System;
using System.Runtime.InteropServices;

namespace ElveZo
{
    /// <summary>
    /// Constants of the waveform markers. A marker's markerType and act fields start at 0, which
    /// means "not set" and "no action".
    /// </summary>
    public static class Defines
    {
        public const int MARKER_SUBTYPE_IN = 0;
        public const int MARKER_SUBTYPE_OUT = 1;

        public const int MARKER_TYPE_CUE = 1;
        public const int MARKER_TYPE_RGN = 2;
        public const int MARKER_TYPE_LOOP = 3;

        public const int ACTION_ADD_MARKER = 1;
    }

    /// <summary>
    /// Why a cloud pack item of the side panel cannot be played.
    /// </summary>
    public enum MISSING_STATE
    {
        NONE,
        LOCATION,
        LOGOUT,
        WRONGACCOUNT,
        EXPIRED
    }

    /// <summary>
    /// Whether a cloud pack may still be streamed.
    /// </summary>
    public enum STREAMABLE_STATE
    {
        STREAMABLE_TILL,
        EXPIRED
    }

    /// <summary>
    /// The slot kind of a VST_Item: 0 an effect plugin of the rack, 1 a monitor plugin.
    /// </summary>
    public enum BH_VSTITEM_TYPE
    {
        BH_VSTITEM_MAIN = 0,
        BH_VSTITEM_MONITOR = 1
    }

    /// <summary>
    /// What WindowSaveOfflineRename names: a VST preset or a batch-rename preset.
    /// </summary>
    public enum BH_WINDOW_OPT
    {
        RENAME_VSTPRESET,
        RENAME_BATCHRENAMEPRESET
    }

    /// <summary>
    /// WM_COPYDATA's COPYDATASTRUCT in a 32-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public int dwData;
        public int cbData;
        public int lpData;
    }

    /// <summary>
    /// WM_COPYDATA's COPYDATASTRUCT in a 64-bit process (pointer-sized dwData and lpData).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT64
    {
        public long dwData;
        public int cbData;
        public long lpData;
    }

    /// <summary>
    /// One window found by EnumWindows.
    /// </summary>
    public class EnumWindowsItem
    {
        public EnumWindowsItem(IntPtr hWnd)
        {
            Handle = hWnd;
        }

        public IntPtr Handle { get; private set; }
    }

    /// <summary>
    /// An entry of TreeItemCollections' list of items to remove.
    /// </summary>
    public class ItemsToRemove
    {
    }
}
