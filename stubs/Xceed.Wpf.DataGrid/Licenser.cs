// Stand-in for Licenser of Xceed DataGrid for WPF: holds the key the program sets at start.
// The stand-in checks no licence and unlocks nothing; the key is only kept.
namespace Xceed.Wpf.DataGrid
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
