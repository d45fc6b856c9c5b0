using System.Collections.Generic;

namespace ElveZo
{
    /// <summary>
    /// The files WindowPTSplitProgress splits and spots to Pro Tools. iFile counts the files done;
    /// errors collects one message per file that failed.
    /// </summary>
    public class PTSplitParams
    {
        /// <summary>
        /// One file to send. With Zoomed set, RegionStart and RegionEnd are the byte range of the
        /// shown region (16-bit frames of the whole file). With Reference set, Name is the user's
        /// own source (reference files, or a source whose copy was skipped), which is never deleted.
        /// </summary>
        public class Item
        {
            public string Name;
            public string Description;
            public bool Zoomed;
            public long RegionStart;
            public long RegionEnd;
            public bool Reference;
        }

        public List<Item> items = new List<Item>();
        public int iFile;
        public List<string> errors = new List<string>();
    }
}
