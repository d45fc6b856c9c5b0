using System;
using System.Collections.Generic;
using System.IO;

namespace ElveZo
{
    /// <summary>
    /// Lists the files of a folder that match a pattern, and with recursive set those of all its
    /// subfolders too. SearchProgress is called for each folder before it is read; setting cancel
    /// there stops the search.
    /// </summary>
    public class FindFiles : IDisposable
    {
        public delegate void SearchProgressHandler(ref string currentFolder, ref bool cancel);

        public SearchProgressHandler SearchProgress;

        private readonly bool recursive;
        private readonly List<string> files = new List<string>();

        public FindFiles(bool recursive)
        {
            this.recursive = recursive;
        }

        /// <summary>
        /// The full paths found by the last Search, folder by folder.
        /// </summary>
        public IEnumerable<string> Files
        {
            get { return files; }
        }

        /// <summary>
        /// False when the folder does not exist or the search was cancelled. A subfolder that
        /// can't be read is skipped; the folder itself failing to read throws.
        /// </summary>
        public bool Search(string folder, string pattern)
        {
            files.Clear();
            if (!Directory.Exists(folder))
                return false;
            var folders = new Stack<string>();
            folders.Push(folder);
            while (folders.Count > 0)
            {
                string current = folders.Pop();
                bool cancel = false;
                if (SearchProgress != null)
                    SearchProgress(ref current, ref cancel);
                if (cancel)
                    return false;
                string[] found, subfolders;
                try
                {
                    found = Directory.GetFiles(current, pattern);
                    subfolders = recursive ? Directory.GetDirectories(current) : new string[0];
                }
                catch (UnauthorizedAccessException)
                {
                    if (current == folder)
                        throw;
                    continue;
                }
                Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                files.AddRange(found);
                Array.Sort(subfolders, StringComparer.OrdinalIgnoreCase);
                for (int i = subfolders.Length - 1; i >= 0; i--)
                    folders.Push(subfolders[i]);
            }
            return true;
        }

        public void Dispose()
        {
            files.Clear();
            SearchProgress = null;
        }
    }
}
