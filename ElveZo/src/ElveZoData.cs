using System;
using System.Data;

namespace ElveZo
{
    /// <summary>
    /// Typed DataSet of the search results (read by ElveZoDataTableAdapters.soundTableAdapter). The
    /// columns are those the adapter's SELECT returns. They are typed as object because SQLite
    /// columns hold mixed types (for example '' or a number in sample_rate), which a typed column
    /// would refuse while loading.
    /// </summary>
    public partial class ElveZoData : DataSet
    {
        public ElveZoData()
        {
            DataSetName = "ElveZoData";
            Tables.Add(new soundDataTable());
        }

        /// <summary>
        /// The names of the columns the result SELECT returns, in its order, with the computed
        /// colorcode last.
        /// </summary>
        internal static readonly string[] ResultColumns =
        {
            "id", "path", "filename", "description", "start", "length", "bit_depth", "channels", "date_added",
            "sample_rate", "type", "hide_me", "cd_title", "artist", "coding_history", "original_date",
            "originator_ref", "originator", "timecode", "subcategory", "category", "index", "comments",
            "episode", "frame_rate", "group", "library", "location", "project_name", "rating", "tape", "scene",
            "sync_point", "take", "track_title", "composer", "designer", "publisher", "folder", "genre",
            "keywords", "copyright", "recordist", "manufacturer", "notes", "microphone", "has_region",
            "directory", "origination_time", "unique_id", "bpm", "mood", "short_id", "cue_number", "style",
            "is_edited", "colorcode"
        };

        public partial class soundDataTable : DataTable
        {
            public soundDataTable() : base("sound")
            {
                foreach (string name in ResultColumns)
                    Columns.Add(name, typeof(object));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new soundRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(soundRow);
            }
        }

        public partial class soundRow : DataRow
        {
            internal soundRow(DataRowBuilder rb) : base(rb)
            {
            }
        }
    }

    /// <summary>
    /// The same result table for the ODBC adapter of the server (ElveZoCubeDataTableAdapters).
    /// </summary>
    public partial class ElveZoCubeData : DataSet
    {
        public ElveZoCubeData()
        {
            DataSetName = "ElveZoCubeData";
            Tables.Add(new soundDataTable());
        }

        public partial class soundDataTable : DataTable
        {
            public soundDataTable() : base("sound")
            {
                foreach (string name in ElveZoData.ResultColumns)
                    Columns.Add(name, typeof(object));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new soundRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(soundRow);
            }
        }

        public partial class soundRow : DataRow
        {
            internal soundRow(DataRowBuilder rb) : base(rb)
            {
            }
        }
    }

    /// <summary>
    /// State of the result filling; a new search clears isUpdatePeakTree (WindowMain.Search).
    /// </summary>
    public static class SelectResult
    {
        public static bool isUpdatePeakTree = false;
    }
}
