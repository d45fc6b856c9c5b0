// Stand-in for TaskDialog of the WPF TaskDialog library (Sid.TaskDialog): a dialog with a header
// (icon and text), the content, an optional detail text and a row of buttons; Show returns the
// button chosen, or DefaultResult when the window is closed without a choice.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sid.Windows.Controls
{
    public class TaskDialog
    {
        TaskDialogResult result;

        public TaskDialog()
        {
            TaskDialogWindow = new TaskDialogWindow();
        }

        public TaskDialogWindow TaskDialogWindow { get; private set; }
        public Window ParentWindow { get; set; }
        public TaskDialogButton TaskDialogButton { get; set; }
        public TaskDialogResult DefaultResult { get; set; }
        public TaskDialogIcon? HeaderIcon { get; set; }
        public InteropWindowZOrder? TopMost { get; set; }
        public string Header { get; set; }
        public object Content { get; set; }
        public string Detail { get; set; }
        public string Button1Text { get; set; }
        public string Button2Text { get; set; }
        public Brush HeaderBackground { get; set; }
        public Brush HeaderForeground { get; set; }
        public Brush ContentBackground { get; set; }
        public Brush ContentForeground { get; set; }
        public Brush DetailBackground { get; set; }
        public Brush DetailForeground { get; set; }
        public Brush FooterBackground { get; set; }
        public Brush FooterForeground { get; set; }

        public TaskDialogResult Show()
        {
            TaskDialogWindow window = TaskDialogWindow;
            result = DefaultResult;

            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
            if (HeaderIcon.HasValue)
                header.Children.Add(new Image { Source = IconSource(HeaderIcon.Value), Width = 32, Height = 32, Margin = new Thickness(0, 0, 10, 0) });
            header.Children.Add(new TextBlock { Text = Header, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            var headerBorder = new Border { Background = HeaderBackground, Child = header };
            if (HeaderForeground != null) TextElement.SetForeground(headerBorder, HeaderForeground);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(10) };
            foreach (KeyValuePair<string, TaskDialogResult> b in ButtonList())
            {
                var button = new Button { Content = b.Key, MinWidth = 80, Margin = new Thickness(5, 0, 0, 0), IsDefault = b.Value == DefaultResult };
                TaskDialogResult chosen = b.Value;
                button.Click += (s, e) => { result = chosen; window.Close(); };
                buttons.Children.Add(button);
            }
            var footerBorder = new Border { Background = FooterBackground, Child = buttons };
            if (FooterForeground != null) TextElement.SetForeground(footerBorder, FooterForeground);

            var contentBorder = new Border { Background = ContentBackground, Padding = new Thickness(10), Child = new ContentPresenter { Content = Content } };
            if (ContentForeground != null) TextElement.SetForeground(contentBorder, ContentForeground);

            var root = new DockPanel();
            DockPanel.SetDock(headerBorder, Dock.Top);
            root.Children.Add(headerBorder);
            DockPanel.SetDock(footerBorder, Dock.Bottom);
            root.Children.Add(footerBorder);
            if (!String.IsNullOrEmpty(Detail))
            {
                var detailBorder = new Border { Background = DetailBackground, Padding = new Thickness(10), Child = new TextBlock { Text = Detail, TextWrapping = TextWrapping.Wrap } };
                if (DetailForeground != null) TextElement.SetForeground(detailBorder, DetailForeground);
                DockPanel.SetDock(detailBorder, Dock.Bottom);
                root.Children.Add(detailBorder);
            }
            root.Children.Add(contentBorder);

            window.Content = root;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.MinWidth = 360;
            window.MaxWidth = 640;
            window.ResizeMode = ResizeMode.NoResize;
            window.Topmost = TopMost == InteropWindowZOrder.Top;
            if (ParentWindow != null && ParentWindow != window && new WindowInteropHelper(ParentWindow).Handle != IntPtr.Zero)
            {
                window.Owner = ParentWindow;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.ShowInTaskbar = false;
            }
            else
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            if (!window.IsModal)
            {
                window.Show();
                return result;
            }
            window.ShowDialog();
            return result;
        }

        IEnumerable<KeyValuePair<string, TaskDialogResult>> ButtonList()
        {
            switch (TaskDialogButton)
            {
                case TaskDialogButton.YesNo:
                    yield return new KeyValuePair<string, TaskDialogResult>("Yes", TaskDialogResult.Yes);
                    yield return new KeyValuePair<string, TaskDialogResult>("No", TaskDialogResult.No);
                    break;
                case TaskDialogButton.Custom:
                    yield return new KeyValuePair<string, TaskDialogResult>(Button1Text, TaskDialogResult.Yes);
                    yield return new KeyValuePair<string, TaskDialogResult>(Button2Text, TaskDialogResult.No);
                    break;
                default:
                    yield return new KeyValuePair<string, TaskDialogResult>("OK", TaskDialogResult.OK);
                    break;
            }
        }

        static BitmapSource IconSource(TaskDialogIcon icon)
        {
            System.Drawing.Icon systemIcon;
            switch (icon)
            {
                case TaskDialogIcon.Error: systemIcon = System.Drawing.SystemIcons.Error; break;
                case TaskDialogIcon.Question: systemIcon = System.Drawing.SystemIcons.Question; break;
                case TaskDialogIcon.Warning: systemIcon = System.Drawing.SystemIcons.Warning; break;
                default: systemIcon = System.Drawing.SystemIcons.Information; break;
            }
            return Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
