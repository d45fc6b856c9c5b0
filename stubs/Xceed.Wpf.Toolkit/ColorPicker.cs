// Stand-in for ColorPicker of the Xceed Extended WPF Toolkit: a button showing the selected colour;
// a click opens the Windows colour dialog to pick another.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : Button
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

        readonly Rectangle swatch = new Rectangle { Height = 14, Stroke = Brushes.Gray, Fill = Brushes.Transparent };

        public ColorPicker()
        {
            Content = swatch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        /// <summary>The selected colour as "#AARRGGBB", or "" when none is selected.</summary>
        public string SelectedColorText
        {
            get { return SelectedColor.HasValue ? SelectedColor.Value.ToString() : ""; }
        }

        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker picker = (ColorPicker)d;
            Color? color = (Color?)e.NewValue;
            picker.swatch.Fill = color.HasValue ? new SolidColorBrush(color.Value) : (Brush)Brushes.Transparent;
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, color, SelectedColorChangedEvent));
        }

        protected override void OnClick()
        {
            base.OnClick();
            using (var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true })
            {
                if (SelectedColor.HasValue)
                {
                    Color c = SelectedColor.Value;
                    dialog.Color = System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
                }
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    SelectedColor = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
            }
        }
    }
}
