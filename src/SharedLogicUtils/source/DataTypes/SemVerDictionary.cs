using System.Collections.Generic;

namespace SharedLogicUtils.source.DataTypes
{
    // Values registered from a version on; a lookup gets the value of the newest version not above the one asked for.
    public class SemVerDictionary<T>
    {
        private readonly SortedList<SemVer, T> versions = new SortedList<SemVer, T>();

        public SemVerDictionary<T> RegisterVersion(SemVer version, T value)
        {
            versions[version] = value;
            return this;
        }

        public bool TryGetVersion(SemVer version, out T value, out SemVer matchedVersion)
        {
            value = default;
            matchedVersion = null;
            foreach (KeyValuePair<SemVer, T> registered in versions)
            {
                if (registered.Key.CompareTo(version) > 0)
                {
                    break;
                }
                value = registered.Value;
                matchedVersion = registered.Key;
            }
            return matchedVersion != null;
        }
    }
}
