using System;
using System.Linq;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// The program's version, and the rule for comparing versions.
    /// </summary>
    public class ApplicationInformationUtility
    {
        public class Information
        {
            public string Version;
        }

        public ApplicationInformationUtility(string version)
        {
            ClientInformation = new Information { Version = version };
        }

        public static ApplicationInformationUtility Instance { get; set; }

        public Information ClientInformation { get; }

        public string VersionString => ClientInformation.Version;

        /// <summary>
        /// Below zero when a is older than b, zero when they are the same, above zero when newer;
        /// compared part by part as numbers ("1.10" is newer than "1.9").
        /// </summary>
        public static int VersionCompare(string a, string b)
        {
            var partsA = a.Split('.').Select(int.Parse).ToArray();
            var partsB = b.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                int compare = (i < partsA.Length ? partsA[i] : 0).CompareTo(i < partsB.Length ? partsB[i] : 0);
                if (compare != 0)
                {
                    return compare;
                }
            }
            return 0;
        }
    }
}
