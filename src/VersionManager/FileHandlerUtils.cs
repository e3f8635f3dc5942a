using System;
using System.Collections.Generic;
using System.Linq;
using SharedAll.Util;

namespace ObnoRo.VersionManager
{
    public class FileHandlerUtils
    {
        /// <summary>
        /// Compares to versions, like 1.2.3.4 > 1.2.3.3 > 1.2.3  > 1.1.4 > 1.0.0. If all common parts are equal, the longer version is greater; any non integer encoutered causes exceptions...
        /// </summary>
        /// <param name="first">firs version</param>
        /// <param name="second">second version</param>
        /// <returns>-1 if first is lower than second, 0 if they are equal, +1 if first is greater than second</returns>
        public static int CompareVersion(string first, string second)
        {
            // Every part goes through int.Parse, so "1.2-beta" or "1..2" throws FormatException. A
            // null argument throws NullReferenceException.
            int[] firstSplit = first.Split('.').Select(x => int.Parse(x)).ToArray();
            int[] secondSplit = second.Split('.').Select(x => int.Parse(x)).ToArray();
            return CompareVersion(firstSplit, secondSplit);
        }

        /// <summary>
        /// Compares to versions, like 1.2.3.4 > 1.2.3.3 > 1.2.3  > 1.1.4 > 1.0.0. If all common parts are equal, the longer version is greater.
        /// </summary>
        /// <param name="firstSplit">Array of [majorversion, minorvesion, patchlevel] for the first version</param>
        /// <param name="secondSplit">Array of [majorversion, minorvesion, patchlevel] for the second version</param>
        /// <returns>-1 if first is lower than second, 0 if they are equal, +1 if first is greater than second</returns>
        public static int CompareVersion(int[] firstSplit, int[] secondSplit)
        {
            // Parts compare as numbers, so "1.10" is greater than "1.9".
            for (int i = 0; i < Math.Min(firstSplit.Length, secondSplit.Length); i++)
            {
                int result = firstSplit[i].CompareTo(secondSplit[i]);
                if (result != 0) return result;
            }
            // When all common parts match, the version with more parts wins, so "1.2.0" is greater
            // than "1.2".
            return firstSplit.Length.CompareTo(secondSplit.Length);
        }


        /// <summary>
        /// Returns null for an empty sequence. When two versions are equal, the first one seen is
        /// kept.
        /// </summary>
        public static string FindNewestVersion(IEnumerable<string> versionNames)
        {
            string latestVersionName = null;
            foreach (var versionName in versionNames)
            {
                if (latestVersionName == null || CompareVersion(latestVersionName, versionName) < 0)
                {
                    latestVersionName = versionName;
                }
            }
            return latestVersionName;
        }
    }
}
