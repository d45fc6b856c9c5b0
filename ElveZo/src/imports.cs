/*
 * Declares abstract properties of one import: id, optional date, name, folder path, group id, and
 * integer dimmed and drive values.
 */
using System;

namespace ElveZo
{
    public abstract class imports
    {
        public abstract int idImport { get; set; }
        public abstract DateTime? DateAdded { get; set; }
        public abstract string ImportName { get; set; }
        public abstract string FolderPath { get; set; }
        /// <summary>
        /// Typed string here, unlike the int idGroup in groups.
        /// </summary>
        public abstract string idGroup { get; set; }
        public abstract int isDimmed { get; set; }
        public abstract int useDriveId { get; set; }
    }
}
