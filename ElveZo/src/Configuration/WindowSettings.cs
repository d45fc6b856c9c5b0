using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ElveZo.Configuration
{
    /// <summary>
    /// One value of a window kept in User.config.
    /// </summary>
    public abstract class Setting
    {
        public abstract void Load(SetReader cfg);
        public abstract void Save(SetReader cfg);
    }

    /// <summary>
    /// Finds the values of a window to keep.
    /// </summary>
    public abstract class SettingCollector
    {
        public abstract IEnumerable<DependencyPropertySetting> Collect();
    }

    /// <summary>
    /// Raised for each value a collector found; setting Cancel leaves that value out.
    /// </summary>
    public class SettingCollectorCancelEventArgs : CancelEventArgs
    {
        public SettingCollectorCancelEventArgs(DependencyPropertySetting setting)
        {
            Setting = setting;
        }

        public DependencyPropertySetting Setting { get; private set; }

        public FrameworkElement Element
        {
            get { return Setting.Element; }
        }

        public DependencyProperty Property
        {
            get { return Setting.Property; }
        }
    }

    /// <summary>
    /// The value of one dependency property of one named element, stored under
    /// "ElveZo.User.&lt;element&gt;.&lt;property&gt;" as invariant text.
    /// </summary>
    public class DependencyPropertySetting : Setting
    {
        public DependencyPropertySetting(FrameworkElement element, DependencyProperty property)
        {
            Element = element;
            Property = property;
        }

        public FrameworkElement Element { get; private set; }
        public DependencyProperty Property { get; private set; }

        private string Key
        {
            get { return "ElveZo.User." + Element.Name + "." + Property.Name; }
        }

        public override void Load(SetReader cfg)
        {
            string text = cfg.GetValue(Key);
            if (text == string.Empty)
                return;
            try
            {
                object value = TypeDescriptor.GetConverter(Property.PropertyType).ConvertFromInvariantString(text);
                Element.SetValue(Property, value);
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Warning, string.Format("DependencyPropertySetting {0} = {1}: {2}", Key, text, e.Message));
            }
        }

        public override void Save(SetReader cfg)
        {
            object value = Element.GetValue(Property);
            cfg.UpdateKey(Key, value == null ? "" : TypeDescriptor.GetConverter(Property.PropertyType).ConvertToInvariantString(value));
        }
    }

    /// <summary>
    /// Collects the given property of every named element below root (logical tree) that has it,
    /// e.g. ToggleButton.IsCheckedProperty gives every named check box and toggle button.
    /// </summary>
    public class DependencyPropertySettingCollector : SettingCollector
    {
        private readonly FrameworkElement root;
        private readonly DependencyProperty property;

        public DependencyPropertySettingCollector(FrameworkElement root, DependencyProperty property)
        {
            this.root = root;
            this.property = property;
        }

        public override IEnumerable<DependencyPropertySetting> Collect()
        {
            List<DependencyPropertySetting> found = new List<DependencyPropertySetting>();
            Walk(root, found);
            return found;
        }

        private void Walk(DependencyObject node, List<DependencyPropertySetting> found)
        {
            FrameworkElement element = node as FrameworkElement;
            if (element != null && !string.IsNullOrEmpty(element.Name) && property.OwnerType.IsInstanceOfType(element))
                found.Add(new DependencyPropertySetting(element, property));
            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                DependencyObject d = child as DependencyObject;
                if (d != null)
                    Walk(d, found);
            }
        }
    }

    /// <summary>
    /// The column widths of a ListView's GridView, stored as "ElveZo.User.&lt;list&gt;.ColumnWidths".
    /// </summary>
    public class ListViewSetting : Setting
    {
        private readonly ListView listView;

        public ListViewSetting(ListView listView)
        {
            this.listView = listView;
        }

        private string Key
        {
            get { return "ElveZo.User." + listView.Name + ".ColumnWidths"; }
        }

        public override void Load(SetReader cfg)
        {
            GridView view = listView.View as GridView;
            string text = cfg.GetValue(Key);
            if (view == null || text == string.Empty)
                return;
            string[] widths = text.Split(';');
            for (int i = 0; i < widths.Length && i < view.Columns.Count; i++)
            {
                double w;
                if (double.TryParse(widths[i], NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w >= 0)
                    view.Columns[i].Width = w;
            }
        }

        public override void Save(SetReader cfg)
        {
            GridView view = listView.View as GridView;
            if (view == null)
                return;
            cfg.UpdateKey(Key, string.Join(";", view.Columns.Select(c => c.ActualWidth.ToString("R", CultureInfo.InvariantCulture))));
        }
    }

    /// <summary>
    /// Keeps a window's placement and the values its collectors find (check boxes, selections,
    /// sliders, …) plus the added Settings in User.config: they are restored when the window has
    /// loaded and saved when it closes. The placement is read back by UserPreferences.
    /// </summary>
    public class WindowSettings
    {
        private readonly Window window;
        private List<Setting> collected;

        public WindowSettings(Window window)
        {
            this.window = window;
            SettingCollectors = new List<SettingCollector>();
            Settings = new List<Setting>();
            if (window.IsLoaded)
                window.Dispatcher.BeginInvoke(new Action(Load));
            else
                window.Loaded += (s, e) => Load();
            window.Closing += (s, e) => Save();
        }

        public List<SettingCollector> SettingCollectors { get; private set; }
        public List<Setting> Settings { get; private set; }

        public event EventHandler<SettingCollectorCancelEventArgs> CollectingSetting;

        private List<Setting> Collect()
        {
            List<Setting> all = new List<Setting>();
            foreach (SettingCollector collector in SettingCollectors)
            {
                foreach (DependencyPropertySetting setting in collector.Collect())
                {
                    SettingCollectorCancelEventArgs args = new SettingCollectorCancelEventArgs(setting);
                    EventHandler<SettingCollectorCancelEventArgs> handler = CollectingSetting;
                    if (handler != null)
                        handler(this, args);
                    if (!args.Cancel)
                        all.Add(setting);
                }
            }
            all.AddRange(Settings);
            return all;
        }

        private void Load()
        {
            collected = Collect();
            if (!File.Exists(UserPreferences.FilePath))
                return;
            SetReader cfg = new SetReader();
            cfg.loadFromConfig(UserPreferences.FilePath);
            foreach (Setting setting in collected)
                setting.Load(cfg);
        }

        private void Save()
        {
            try
            {
                SetReader cfg = SettingsProgram.OpenConfigForWriting(UserPreferences.FilePath);
                Rect bounds = window.WindowState == WindowState.Normal
                    ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                    : window.RestoreBounds;
                if (!bounds.IsEmpty)
                {
                    cfg.UpdateKey(UserPreferences.KeyTop, bounds.Top.ToString("R", CultureInfo.InvariantCulture));
                    cfg.UpdateKey(UserPreferences.KeyLeft, bounds.Left.ToString("R", CultureInfo.InvariantCulture));
                    cfg.UpdateKey(UserPreferences.KeyWidth, bounds.Width.ToString("R", CultureInfo.InvariantCulture));
                    cfg.UpdateKey(UserPreferences.KeyHeight, bounds.Height.ToString("R", CultureInfo.InvariantCulture));
                }
                WindowState state = window.WindowState == WindowState.Minimized ? WindowState.Normal : window.WindowState;
                bool primary = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).Primary;
                cfg.UpdateKey(primary ? UserPreferences.KeyState : UserPreferences.KeyStateSecondary, state.ToString());
                foreach (Setting setting in collected ?? Collect())
                    setting.Save(cfg);
                cfg.saveToConfig();
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "WindowSettings save: " + e.Message);
            }
        }
    }
}
