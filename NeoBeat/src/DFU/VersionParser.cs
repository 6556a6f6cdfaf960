/*
 * Builds a Version from the last four underscore-separated numbers of a file name, so
 * "fw_1_2_3_4.zip" gives 1.2.3.4. A non-numeric piece among those four makes int.Parse throw.
 */
using System;
using System.Linq;

namespace NeoBeat.DFU
{
    public static class VersionParser
    {
        public static Version GetVersionFromFileName(string fileName)
        {
            var fourLast = fileName.Replace(".zip", "").Split('_').Reverse().Take(4);
            var parts =
                from n in fourLast
                select int.Parse(n);
            var reversed = parts.Reverse();
            var version = new Version(string.Join(".", reversed));
            return version;
        }
    }
}
