// Stand-in for the Xceed Extended WPF Toolkit (Xceed.Wpf.Toolkit): maps its XAML namespace to this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
