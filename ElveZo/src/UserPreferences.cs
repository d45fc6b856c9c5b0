using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace ElveZo
{
    /// <summary>
    /// The main window's size, position and state as saved in "&lt;Documents&gt;\ElveZo 5.x\User.config"
    /// by the window's settings helper (ElveZo.Configuration.WindowSettings) when it closed. A value
    /// that is missing, or a position off every screen, gives a centred default window.
    /// </summary>
    public class UserPreferences
    {
        internal const string KeyTop = "ElveZo.WindowTop";
        internal const string KeyLeft = "ElveZo.WindowLeft";
        internal const string KeyWidth = "ElveZo.WindowWidth";
        internal const string KeyHeight = "ElveZo.WindowHeight";
        internal const string KeyState = "ElveZo.WindowState";
        internal const string KeyStateSecondary = "ElveZo.WindowStateForSecondory";

        internal static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElveZo 5.x", "User.config"); }
        }

        public double WindowTop { get; set; }
        public double WindowLeft { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public WindowState WindowState { get; set; }
        public WindowState WindowStateForSecondory { get; set; }

        public UserPreferences()
        {
            Rect work = SystemParameters.WorkArea;
            WindowWidth = Math.Min(1280, work.Width);
            WindowHeight = Math.Min(800, work.Height);
            WindowLeft = work.Left + (work.Width - WindowWidth) / 2;
            WindowTop = work.Top + (work.Height - WindowHeight) / 2;
            WindowState = WindowState.Normal;
            WindowStateForSecondory = WindowState.Normal;

            if (!File.Exists(FilePath))
                return;
            SetReader cfg = new SetReader();
            cfg.loadFromConfig(FilePath);

            double top = ReadDouble(cfg, KeyTop, double.NaN);
            double left = ReadDouble(cfg, KeyLeft, double.NaN);
            double width = ReadDouble(cfg, KeyWidth, double.NaN);
            double height = ReadDouble(cfg, KeyHeight, double.NaN);
            if (!double.IsNaN(width) && !double.IsNaN(height) && width > 100 && height > 100)
            {
                WindowWidth = width;
                WindowHeight = height;
            }
            // A saved position is used only while its top-left corner lies on the screens.
            if (!double.IsNaN(top) && !double.IsNaN(left) &&
                left >= SystemParameters.VirtualScreenLeft && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50 &&
                top >= SystemParameters.VirtualScreenTop && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
            {
                WindowTop = top;
                WindowLeft = left;
            }
            WindowState state;
            if (Enum.TryParse(cfg.GetValue(KeyState), out state) && state != WindowState.Minimized)
                WindowState = state;
            if (Enum.TryParse(cfg.GetValue(KeyStateSecondary), out state) && state != WindowState.Minimized)
                WindowStateForSecondory = state;
        }

        private static double ReadDouble(SetReader cfg, string key, double defaultValue)
        {
            double d;
            return double.TryParse(cfg.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : defaultValue;
        }
    }
}
