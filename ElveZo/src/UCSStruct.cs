/*
 * Holds one category entry as three strings (category, subcategory and a short form). They are
 * empty by default or set all at once through the second constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ElveZo
{
    public class UCSStruct    {
        public string strCategory = "";
        public string strSubCategory = "";
        public string strCatShort = "";

        /// <summary>
        /// The default constructor leaves all three fields as empty strings rather than null.
        /// </summary>
        public UCSStruct()
        {
            strCategory = "";
            strSubCategory = "";
            strCatShort = "";
        }

        public UCSStruct(string p_strCategory, string p_strSubCategory, string p_strCatShort )
        {
            strCategory = p_strCategory;
            strSubCategory = p_strSubCategory;
            strCatShort = p_strCatShort;
        }
    }
}
