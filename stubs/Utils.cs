// Stands in for the VistA access library (gov.va.medora.*), which can't be had here:
// the reader of the stand-in's tab-separated files.
using System.IO;
using System.Linq;

namespace gov.va.medora.utils
{
    public static class TabFile
    {
        /// <summary>
        /// Each line that isn't blank, split at its tabs, in file order.
        /// </summary>
        public static string[][] read(string path)
        {
            return File.ReadAllLines(path).Where(line => line.Trim() != "").Select(line => line.Split('\t')).ToArray();
        }
    }
}
