// Stand-in for Xceed DataGrid for WPF (Xceed.Wpf.DataGrid): maps its XAML namespace to this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]
