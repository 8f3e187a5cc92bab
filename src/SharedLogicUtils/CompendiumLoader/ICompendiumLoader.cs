using System;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.CompendiumLoader
{
    // The item catalogue: item key (client id) <-> service guid, per compendium ("card-compendium", "booster-compendium_0.0", ...).
    public interface ICompendiumLoader
    {
        bool isLoaded { get; }

        Task<bool> LoadCompendiums(bool forceUpdate, Action<ErrorResponse> onError);

        // in any loaded compendium
        bool TryGetGuid(string key, out string guid);

        bool TryGetGuid(string compendiumName, string key, out string guid);

        // in any loaded compendium
        bool TryGetKey(string guid, out string key);

        bool TryGetKey(string compendiumName, string guid, out string key);
    }
}
