using System.Collections.Generic;
using System.Linq;

namespace ElveZo
{
    /// <summary>
    /// One column of the text-file import: BH is ElveZo's column name, NM and SM the names the two
    /// rival export formats use for it (see WindowTextFile: the "hash1"/"fileid" format and the
    /// "recid" format).
    /// </summary>
    public class FieldMap
    {
        public string BH { get; set; }
        public string NM { get; set; }
        public string SM { get; set; }
    }

    /// <summary>
    /// The columns a text file may import into: every column of the sound table except id, each
    /// known under its own name in both rival formats, and the "recid" format's "pathname" as the
    /// folder. A column whose name maps to no BH column is dropped by the import.
    /// </summary>
    public static class DBFieldsMapping
    {
        public static readonly List<FieldMap> fieldList = BuildFieldList();

        private static List<FieldMap> BuildFieldList()
        {
            List<FieldMap> list = DatabaseController.SoundColumns
                .Where(c => c != "id")
                .Select(c => new FieldMap { BH = c, NM = c, SM = c })
                .ToList();
            // FindLast is used on the list, so this entry wins for "pathname".
            list.Add(new FieldMap { BH = "folder", NM = "", SM = "pathname" });
            return list;
        }
    }
}
