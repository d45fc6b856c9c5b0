using System;

namespace ElveZo
{
    public static partial class Utils
    {
        /// <summary>
        /// The "Replace … With this" pair of the transfer rename panel: while renaming is on and the
        /// Replace box holds text, every occurrence of it in the name is replaced by the With box's
        /// text (which may be empty, to remove it).
        /// </summary>
        public static string ReplaceWithThis(string name)
        {
            if (string.IsNullOrEmpty(name) || WindowMain.self == null)
                return name;
            if (WindowMain.self.chkRenameEnable.IsChecked != true)
                return name;
            string find = WindowMain.self.txtBoxRenameReplace.Text;
            if (string.IsNullOrEmpty(find))
                return name;
            return name.Replace(find, WindowMain.self.txtBoxRenameWith.Text ?? "");
        }
    }
}
