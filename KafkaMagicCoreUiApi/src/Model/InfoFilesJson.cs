/*
 * Picks which info file to show for a given application version. GetFilePath walks the entries in
 * list order and returns the File of the first entry whose version rule matches, or null if none
 * matches. The rule in each entry is an OR of three tests: the version is below Before, it is
 * listed in In, or it is above After. VersionIsListed does the In test by exact comparison.
 * Entries with a blank File are skipped, and a null or empty list or a null version gives null.
 */
using System.Collections.Generic;
using System.Linq;

namespace KafkaMagic.Core.UiApi.Model
{
    public class InfoFilesJson
    {
        public List<InfoFileDescr> Home1 { get; set; }
        public List<InfoFileDescr> Home2 { get; set; }
        public List<InfoFileDescr> Home3 { get; set; }
        public List<InfoFileDescr> Pro1 { get; set; }
        public List<InfoFileDescr> Pro2 { get; set; }
        public List<InfoFileDescr> Pro3 { get; set; }

        public static string GetFilePath(List<InfoFileDescr> fileDescrs, System.Version currentVersion)
        {
            if (fileDescrs == null || !fileDescrs.Any() || currentVersion == null)
                return null;

            string retFile = null;
            foreach (var fd in fileDescrs)
            {
                if (string.IsNullOrWhiteSpace(fd.File))
                    continue;

                // If Before or After cannot be parsed, new System.Version throws, and the empty
                // catch skips that entry and moves on to the next.
                try
                {
                    var isBefore = !string.IsNullOrWhiteSpace(fd.Before)
                        && currentVersion.CompareTo(new System.Version(fd.Before)) < 0;

                    // For example, with version 2.5, Before "2.0" and In ["2.5"], isBefore is
                    // false but the listed test is true, so this entry's File is returned.
                    var isMatch = isBefore
                        || VersionIsListed(currentVersion, fd.In)
                        || (!string.IsNullOrWhiteSpace(fd.After)
                            && currentVersion.CompareTo(new System.Version(fd.After)) > 0);

                    if (isMatch)
                    {
                        retFile = fd.File;
                        break;
                    }
                }
                catch {}
            }

            return retFile;
        }

        private static bool VersionIsListed(System.Version version, List<string> vLst)
        {
            if (vLst != null && vLst.Any())
            {
                foreach (var v in vLst)
                {
                    try
                    {
                        // Blank or unparsable list items are skipped one by one, so a bad item
                        // does not stop the other items from being checked.
                        if (string.IsNullOrWhiteSpace(v)) continue;
                        var vv = new System.Version(v);
                        if (vv.CompareTo(version) == 0)
                            return true;
                    }
                    catch { }
                }
            }

            return false;
        }
    }

    public class InfoFileDescr
    {
        public string File { get; set; }
        public string Before { get; set; }
        public List<string> In { get; set; }
        public string After { get; set; }
    }
}
