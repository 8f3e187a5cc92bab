/*
 * A three-part version number that can be sorted, which lets SemVerDictionary use it as a
 * SortedList key.
 */
using System;

namespace SharedLogicUtils.source.DataTypes
{
    // major.minor.patch, ordered by major, then minor, then patch.
    public class SemVer : IComparable<SemVer>
    {
        public int major;
        public int minor;
        public int patch;

        public SemVer(int major, int minor, int patch)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
        }

        /// <summary>
        /// Compares major, then minor, then patch, and the first part that differs decides: 1.2.9
        /// against 1.3.0 returns a negative value at minor, and patch is never read.
        /// </summary>
        public int CompareTo(SemVer other)
        {
            if (major != other.major)
            {
                return major.CompareTo(other.major);
            }
            if (minor != other.minor)
            {
                return minor.CompareTo(other.minor);
            }
            return patch.CompareTo(other.patch);
        }
    }
}
