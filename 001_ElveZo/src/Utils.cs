using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using ElveZo;

namespace ElveZo
{
    /// <summary>
    /// The default constructor fills empty strings and the current time, so no field is ever null.
    /// </summary>
    public class UserItem
    {
        public string sMacAdress;
        public DateTime dExpriredDate;
        public string sEmail;
        public string sComment;

        public UserItem()
        {
            sMacAdress = "";
            dExpriredDate = DateTime.Now;
            sEmail = "";
            sComment = "";
        }

        public UserItem(string MacAdress, DateTime ExpriredDate, string Email, string Comment)
        {
            sMacAdress = MacAdress;
            dExpriredDate = ExpriredDate;
            sEmail = Email;
            sComment = Comment;
        }
    }

    public class MountedVolume
    {
        public string Drive { get; set; }
        public string Serial { get; set; }
        public DriveType Type { get; set; }

        /// <summary>
        /// Only the first character of drive is passed to the serial lookup, e.g. "C:\" becomes
        /// "C". An empty drive string throws.
        /// </summary>
        public MountedVolume(string drive, DriveType type)
        {
            Drive = drive;
            Serial = Utils.GetVolumeSerialNumber(drive.Substring(0, 1));
            Type = type;
        }
    }
}
