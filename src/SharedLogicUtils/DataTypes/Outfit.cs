/*
 * Converts between an avatar outfit, held as one item id per customization slot, and the
 * CollectionData form the inventory keeps. ToData writes each filled slot as a count-1 item.
 * FromData accepts only collections tagged "outfit" and rebuilds the slot map by matching item ids
 * against slot names. It takes the look from the metadata, or else from the first enumerated item
 * that names one. Items fitting no slot are gathered into one ErrorResponse rather than failing
 * the load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SharedLogicUtils.Utils;

namespace SharedLogicUtils.DataTypes
{
    // An avatar outfit stored as a collection: metadata "outfit,<look>", one item per filled slot.
    // Avatar item ids carry their look as an "_m_"/"_f_" part and their slot by name, e.g. "av_m_HairStyle_01".
    public class Outfit : ICollectionObject
    {
        private const string METADATA_TAG = "outfit";
        // Reported by FromData for an item it cannot place; the outfit is still usable.
        private const int ERROR_CODE_UNKNOWN_ITEM = 45099;

        public static readonly IEnumerable<AvatarCustomizationType> REQUIRED_CUSTOMIZATION_TYPES = new[]
        {
            AvatarCustomizationType.HairStyle,
            AvatarCustomizationType.EyeAccessory,
            AvatarCustomizationType.FacialAccessory,
            AvatarCustomizationType.Bottom,
            AvatarCustomizationType.Shoes,
        };

        // longest names first, so "GenderLookAlikeMale_Shoes" wins over "Shoes" and "TransformBodyColor" over "TransformBody"
        private static readonly AvatarCustomizationType[] slotsByNameLength = Enum.GetValues(typeof(AvatarCustomizationType))
            .Cast<AvatarCustomizationType>()
            .Where(type => type != AvatarCustomizationType.Unknown)
            .OrderByDescending(type => type.ToString().Length)
            .ToArray();

        public string collectionID { get; set; }
        public string metadataTag => METADATA_TAG;
        public string id;
        public AvatarLookType look = AvatarLookType.Unknown;
        public Dictionary<AvatarCustomizationType, string> customizations = new Dictionary<AvatarCustomizationType, string>();

        public static AvatarLookType ItemToAvatarLookType(string itemId)
        {
            // Takes the first '_'-separated part that is exactly "m" or "f": "av_m_HairStyle_01"
            // gives MALE, while "av_mf_x" gives Unknown.
            foreach (string part in itemId.Split('_'))
            {
                if (part == "m") { return AvatarLookType.MALE; }
                if (part == "f") { return AvatarLookType.FEMALE; }
            }
            return AvatarLookType.Unknown;
        }

        public static AvatarCustomizationType ItemToCustomizationType(string itemId)
        {
            foreach (AvatarCustomizationType slot in slotsByNameLength)
            {
                // Case-insensitive substring match in longest-name-first order, so
                // "av_f_genderlookalikefemale_shoes_2" picks GenderLookAlikeFemale_Shoes over
                // Shoes.
                if (itemId.IndexOf(slot.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return slot;
                }
            }
            return AvatarCustomizationType.Unknown;
        }

        public CollectionData ToData()
        {
            var items = new ConcurrentDictionary<string, int>();
            foreach (string itemId in customizations.Values)
            {
                // Null, empty and "none" (any case) slots are left out of the saved collection.
                if (!string.IsNullOrEmpty(itemId) && !itemId.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    // Two slots holding the same id collapse into one entry.
                    items[itemId] = 1;
                }
            }

            // Writes the enum name, e.g. "outfit,FEMALE", which FromData parses back.
            return new CollectionData
            {
                id = collectionID,
                name = id,
                metadata = $"{METADATA_TAG},{look}",
                items = items,
            };
        }

        public ICollectionObject FromData(CollectionData data, Action<ErrorResponse> onError)
        {
            // Null metadata reads as empty and fails the tag check instead of throwing.
            string[] metadataParts = (data.metadata ?? string.Empty).Split(',');
            if (metadataParts[0] != METADATA_TAG)
            {
                // another kind of collection (a deck...): the outfit collection skips it
                return null;
            }

            var outfit = new Outfit
            {
                collectionID = data.id,
                id = data.name,
            };
            // A missing or unparsable look part leaves look Unknown, so the items can supply it.
            if (metadataParts.Length > 1 && Enum.TryParse(metadataParts[1], out AvatarLookType look))
            {
                outfit.look = look;
            }

            ErrorResponse errors = null;
            foreach (string itemId in data.items.Keys)
            {
                AvatarCustomizationType slot = ItemToCustomizationType(itemId);
                if (slot == AvatarCustomizationType.Unknown)
                {
                    // The previous response is passed back in for each unknown item, and onError
                    // is called once after the loop.
                    errors = ErrorResponseUtils.GetErrorResponse(ERROR_CODE_UNKNOWN_ITEM,
                        $"outfit '{data.id}' holds item '{itemId}' that fits no slot", errors);
                    continue;
                }
                // When two items map to the same slot, the one enumerated last wins.
                outfit.customizations[slot] = itemId;
                if (outfit.look == AvatarLookType.Unknown)
                {
                    outfit.look = ItemToAvatarLookType(itemId);
                }
            }

            if (errors != null)
            {
                onError?.Invoke(errors);
            }
            return outfit;
        }
    }
}
