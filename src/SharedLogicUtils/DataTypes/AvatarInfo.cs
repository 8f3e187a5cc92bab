using System.Collections.Generic;

namespace SharedLogicUtils.DataTypes
{
    // The player's outfit per look and the look in use; a struct, copied and written back by OutfitQueries.
    public struct AvatarInfo
    {
        public Dictionary<AvatarLookType, Outfit> customizations;
        public AvatarLookType currentLook;

        public Outfit currentOutfit
        {
            get
            {
                if (customizations != null && customizations.TryGetValue(currentLook, out Outfit outfit))
                {
                    return outfit;
                }
                return null;
            }
        }
    }
}
