using System.Collections.Generic;
using System.Windows;

namespace ElveZo
{
    public class ExportImportParams
    {
        public System.Data.DataTable data { get; set; }
        public List<string> updatedFileIds;
        public string filePath { get; set; }
        public string seperator { get; set; }
        public int successCount { get; set; }
        public int failureCount { get; set; }
        public int totalCount { get; set; }
        public int importId { get; set; }
        public bool shouldCreateImport { get; set; }
        public bool linkOnlyFileName { get; set; }
        public WindowPleaseWait waitWindow { get; set; }

        public ExportImportParams()
        {
            updatedFileIds = new List<string>();
        }
    }
}
