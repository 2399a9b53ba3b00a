/*
 * Models a tree of folders and files by full name. Both lists start empty rather than null, so a
 * folder with no entries can be walked without null checks, unless a setter assigns null.
 */
using System.Collections.Generic;

namespace Zenvibex.MobEl.ChargingStation.Common.BE
{
    /// <summary>A folder of InstallationFiles.xml, with its files and subfolders.</summary>
    public class InstFolder
    {
        public string FullName { get; set; }
        public List<InstFile> Files { get; set; } = new List<InstFile>();
        public List<InstFolder> Folders { get; set; } = new List<InstFolder>();
    }

    public class InstFile
    {
        public string FullName { get; set; }
    }
}
