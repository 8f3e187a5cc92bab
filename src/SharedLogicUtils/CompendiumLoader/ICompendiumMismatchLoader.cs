using System.Threading.Tasks;
using SharedLogicUtils.source.Config;

namespace SharedLogicUtils.CompendiumLoader
{
    // Guids that left the compendium, with their replacements.
    public interface ICompendiumMismatchLoader
    {
        Task LoadMismatchDictionaryIfNecessary();

        bool TryGetValue(string badGuid, out CompendiumMismatchItem compendiumMismatchItem);
    }
}
