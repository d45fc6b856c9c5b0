using System.Collections.Generic;
using System.Linq;

namespace ElveZo
{
    public partial class SettingsProgram
    {
        /// <summary>
        /// The recently opened databases of the hot-swap list, newest first, at most MRU_DB_COUNT.
        /// </summary>
        public List<cmbDBHotSwapItem> MRUDatabases = new List<cmbDBHotSwapItem>();

        private static readonly string[] databaseFields = { "Name", "Path", "type" };

        partial void ReadDatabases(SetReader cfg)
        {
            MRUDatabases = ReadRecords(cfg, "MRUDatabases", databaseFields)
                .Select(r => new cmbDBHotSwapItem { Name = r[0], Path = r[1], type = r[2] }).ToList();
        }

        partial void WriteDatabases(SetReader cfg)
        {
            WriteRecords(cfg, "MRUDatabases", databaseFields, MRUDatabases.Select(x => new[] { x.Name, x.Path, x.type }));
        }
    }
}
