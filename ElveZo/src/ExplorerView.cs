using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElveZo.ExplorerView
{
    /// <summary>
    /// A folder of the browser tree (treeBrowser). Its sub-folders are read when the tree asks for
    /// Directories, i.e. when the node is expanded; folders that cannot be read have none.
    /// </summary>
    public class DirectoryRecord
    {
        public DirectoryInfo Info { get; set; }

        public string FullPath
        {
            get { return Info.FullName; }
        }

        public IEnumerable<DirectoryRecord> Directories
        {
            get
            {
                try
                {
                    return Info.GetDirectories()
                        .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(d => new DirectoryRecord { Info = d })
                        .ToList();
                }
                catch (Exception)
                {
                    return new List<DirectoryRecord>();
                }
            }
        }
    }
}
