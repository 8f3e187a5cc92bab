/*
 * Keeps the cached outfits for the avatar looks, with at most one outfit per AvatarLookType. It
 * rewrites each outfit's customization slots so they name items that exist in the avatar
 * compendium, have a positive owned count and match the outfit's look. Outfits enter the cache
 * from disk through LoadFromDisk, from the service through GetCollectionsAsync, or from callers
 * through UpdateCollection, and each path rejects or drops an outfit whose look is already cached.
 * CleanCollection does the slot repair against the counts that ownedItemsHelper fills into items.
 * IDs in dirtyCollections are cleaned again before the base SaveCollectionsAsync runs, and both
 * cachedCollections and dirtyCollections are touched under cacheLock.
 */
using RainierClientSDK.source.Utils;
using SharedLogicUtils;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using SharedSDKUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Inventory.Outfit
{
    using Outfit = SharedLogicUtils.DataTypes.Outfit;

    public class OutfitCollection : RainierClientSDK.Inventory.CollectionHelper<Outfit>
    {
        private readonly RainierClientSDK.Inventory.OwnedItemsHelper ownedItemsHelper;
        private readonly ICompendiumLoader compendiumLoader;

        /// <summary>
        /// Item ID to count, refilled from ownedItemsHelper before each use; it is passed by ref,
        /// so the helper may replace the instance. CleanCollection treats a count above zero as
        /// owned.
        /// </summary>
        private Dictionary<string, int> items = new Dictionary<string, int>();
        /// <summary>
        /// Scratch map of slot to new value for one CleanCollection call. It is cleared at the
        /// start and applied only after the slot loop, because writing into customizations while
        /// enumerating it would throw InvalidOperationException.
        /// </summary>
        private readonly Dictionary<AvatarCustomizationType, string> replacements = new Dictionary<AvatarCustomizationType, string>();

        public OutfitCollection(
            RainierClientSDK.Inventory.IInventoryService inventoryService,
            RainierClientSDK.Inventory.ICollectionService collectionService,
            string unsavedOutfitPath,
            RainierClientSDK.Inventory.OwnedItemsHelper ownedItemsHelper,
            ICompendiumLoader compendiumLoader,
            ILogger logger) :

            base(inventoryService, collectionService, unsavedOutfitPath, logger)
        {
            this.ownedItemsHelper = ownedItemsHelper;
            this.compendiumLoader = compendiumLoader;
        }

        /// <summary>
        ///   Attempts to get an Outfit out of the OutfitCollection for the specified AvatarLookType.
        /// </summary>
        /// <returns>
        ///   true if an Outfit is found for the specified AvatarLookType, and false otherwise
        /// </returns>
        public bool TryGetOutfitOfLook(AvatarLookType look, out Outfit outfit)
        {
            outfit = null;

            // The scan runs under cacheLock and stops at the first cached outfit with this look.
            lock (cacheLock)
            {
                foreach (var collection in cachedCollections)
                {
                    if (collection.Value.look == look)
                    {
                        outfit = collection.Value;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Merges outfits saved on disk into the cache. A bad outfit does not stop the loop: each
        /// problem is added to one ErrorResponse, which is passed to onError once at the end, and
        /// only if it holds at least one error.
        /// </summary>
        public override void LoadFromDisk(Action<ErrorResponse> onError)
        {
            var errors = new ErrorResponse();

            var savedCollections = ReadUnsavedCollectionsFromDisk(onError);

            // Refreshes the owned counts so that CleanCollection below judges ownership against
            // current data.
            ownedItemsHelper.GetCachedOutfitItems(ref items);

            foreach (Outfit outfit in savedCollections)
            {
                if (String.IsNullOrEmpty(outfit.collectionID))
                {
                    // If it has no id then it was a mistake and should just be removed
                    ErrorResponseUtils.GetErrorResponse(
                        errorCode: 42020,
                        errorMessage: "failed to load collection from disk because the id is empty.",
                        errorResponse: errors);
                    continue;
                }

                // A disk outfit whose look is already cached is left out of the cache, but its ID
                // is still added to dirtyCollections.
                bool anotherWithLookExists = false;

                lock (cacheLock)
                {
                    foreach (var collection in cachedCollections)
                    {
                        if (collection.Value.look == outfit.look)
                        {
                            ErrorResponseUtils.GetErrorResponse(
                                errorCode: 42019,
                                errorMessage: $"collection of look {outfit.look} already exists. Marking collection " +
                                       outfit.id + " for removal",
                                errorResponse: errors
                            );

                            // If there's already an outfit with the same look then we mark it for removal
                            dirtyCollections.Add(outfit.collectionID);
                            anotherWithLookExists = true;
                        }
                    }
                }

                if (!anotherWithLookExists)
                {
                    var cleanOutfit = CleanCollection(outfit);

                    // Every outfit accepted from disk is marked dirty, so SaveCollectionsAsync
                    // cleans it again before saving. Dictionary.Add throws ArgumentException if
                    // that collectionID is already a cache key.
                    lock (cacheLock)
                    {
                        dirtyCollections.Add(cleanOutfit.collectionID);
                        cachedCollections.Add(cleanOutfit.collectionID, cleanOutfit);
                    }
                }
            }

            if (errors.errors.Count > 0 && onError != null)
            {
                onError(errors);
            }
        }

        /// <summary>
        /// Returns the cache copied into reference, and contacts the service only when the cache is
        /// empty or forceUpdate is true. forceUpdate does not clear the cache: service outfits
        /// whose key is already cached or dirty are skipped, so the local copy is kept.
        /// </summary>
        public override async Task<Dictionary<string, Outfit>> GetCollectionsAsync(
            Dictionary<string, Outfit> reference,
            Action<ErrorResponse> onError,
            bool forceUpdate = false)
        {
            lock (cacheLock)
            {
                if (cachedCollections.Count > 0 && !forceUpdate)
                {
                    GetCachedCollections(ref reference);
                    return reference;
                }
            }

            var errors = new ErrorResponse();

            // Outfits we get from the service contain the default hair colors that we previously used in randomization
            var recievedOutfits = await collectionService.GetCollectionsAsync(inventoryService, onError, forceUpdate);

            ownedItemsHelper.GetCachedOutfitItems(ref items);

            foreach (var outfitData in recievedOutfits)
            {
                var outfit = new Outfit();
                bool errorOnImport = false;

                // An import error whose first error has code 45099 is ignored. Any other import
                // error drops this outfit and adds its errors to the report sent at the end.
                outfit = (Outfit)outfit.FromData(outfitData.Value,
                (response) =>
                {
                    if (response.FirstError.code != 45099)
                    {
                        errorOnImport = true;
                        errors.errors.AddRange(response.errors);
                    }
                });

                // metadataTag must equal "outfit" exactly, including case.
                if (outfit == null || outfit.metadataTag != "outfit" || errorOnImport)
                {
                    // If we recieve an outfit that's null we discard it - this can happen because
                    //  of metadataTag being out of sync with what we expect
                    continue;
                }

                // Some outfits may be stored on the service that match the guid of an outfit already 
                //  found locally so we have to compare this guid to the ones stored on the device
                //  before adding the service outfit below.

                lock (cacheLock)
                {
                    // An empty service key skips this check and goes on to the look check below.
                    if (!String.IsNullOrEmpty(outfitData.Key) && (cachedCollections.ContainsKey(outfitData.Key) || dirtyCollections.Contains(outfitData.Key)))
                    {
                        continue;
                    }
                }

                // If a cached outfit already has this look, the service outfit is dropped and its
                // collectionID is flagged dirty. The first cached match decides.
                bool skipService = false;

                lock (cacheLock)
                {
                    foreach (var cc in cachedCollections)
                    {
                        if (cc.Value.look == outfit.look)
                        {
                            Console.WriteLine($"collection of look {outfit.look} already exists. Marking collection " +
                                                    outfit.id +  " for removal");
                            // If there's already an outfit with the same look then we mark it for removal
                            dirtyCollections.Add(outfit.collectionID);

                            cachedCollections.Remove(outfit.collectionID);
                            skipService = true;
                            break;
                        }
                    }
                }

                if (!skipService)
                {
                    // Passing true flags the outfit dirty when any slot was replaced, so the
                    // repaired version is saved later even though it came from the service.
                    outfit = CleanCollection(outfit, true);
                    Console.WriteLine(" adding collection '" + outfitData.Value.name + "' to '" + outfit.metadataTag + "' cache");

                    lock (cacheLock)
                    {
                        // The cache key is the service key, not outfit.collectionID.
                        cachedCollections.Add(outfitData.Key, outfit);
                    }
                }
            }

            // Only the import errors gathered above are reported here. The service call reported
            // its own errors through onError directly.
            if (errors.errors.Count > 0)
            {
                onError?.Invoke(errors);
            }

            GetCachedCollections(ref reference);
            return reference;
        }

        /// <summary>
        /// Rejects the outfit and reports 42019 when a different cached outfit already has its
        /// look. Otherwise it repairs the slots in place before the base update runs.
        /// </summary>
        public override void UpdateCollection(Outfit collectionObject, Action<ErrorResponse> onError)
        {
            // If a collection is passed in from the outside we clean it before updating the cache
            if (!CheckForDuplicateLooks(collectionObject, onError))
            {
                return;
            }

            collectionObject = CleanCollection(collectionObject);

            base.UpdateCollection(collectionObject, onError);
        }

        public override async Task<bool> SaveCollectionsAsync(Action<ErrorResponse> onError)
        {
            // Refreshes the counts first so that the cleaning below sees the current ownership.
            ownedItemsHelper.GetCachedOutfitItems(ref items);

            lock (cacheLock)
            {
                // Dirty IDs with no cache entry are skipped. This includes outfits dropped for a
                // duplicate look, since they were never cached or were removed.
                foreach (string outfitId in dirtyCollections)
                {
                    if (cachedCollections.TryGetValue(outfitId, out Outfit outfit))
                    {
                        // Clean the outfit before we save it off
                        cachedCollections[outfitId] = CleanCollection(outfit);
                    }
                }
            }

            return await base.SaveCollectionsAsync(onError);
        }

        /// <summary>
        /// Returns false and reports 42019 when a cached outfit with a different collectionID
        /// shares the look. An outfit with the same ID passes, so an existing outfit can be updated
        /// in place. onError may be null.
        /// </summary>
        private bool CheckForDuplicateLooks(Outfit collectionObject, Action<ErrorResponse> onError)
        {
            lock (cacheLock)
            {
                foreach (var outfit in cachedCollections.Values)
                {
                    if (outfit.look == collectionObject.look && outfit.collectionID != collectionObject.collectionID)
                    {
                        // If another outfit exists with the same avatar look, then we have a problem
                        if (onError != null)
                        {
                            onError(ErrorResponseUtils.GetErrorResponse(
                                errorCode: 42019,
                                errorMessage: $"collection of look {collectionObject.look} already exists. If you want to change the " +
                                       "collection then provide a collection with the current id '" +
                                       outfit.collectionID + "'"));
                        }

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds each required customization type that is absent, with the value "none". It mutates
        /// the given dictionary and leaves existing values untouched.
        /// </summary>
        private void AddMissingRequiredCustomizations(Dictionary<AvatarCustomizationType, string> customizations)
        {
            foreach (var customType in Outfit.REQUIRED_CUSTOMIZATION_TYPES)
            {
                if (!customizations.ContainsKey(customType))
                {
                    customizations.Add(customType, "none");
                }
            }
        }

        /// <summary>
        /// Repairs the outfit's slots in place and returns the same object. A value is replaced
        /// when it is empty, when TryGetGuid finds nothing for it in "avatar-compendium_0.0", when
        /// its count in items is zero or less, or when it maps to another look. Facial and eye
        /// accessories then become "none". Any other slot takes the first key in items, in
        /// dictionary order and regardless of its count, with the same slot and look, or "none" if
        /// no key matches. Example: in a FEMALE outfit whose Top is unowned, the first FEMALE Top
        /// key in items replaces it.
        /// </summary>
        private Outfit CleanCollection(Outfit collectionObject, bool flagDirtyIfChanged = false)
        {
            ownedItemsHelper.GetCachedOutfitItems(ref items);

            replacements.Clear();

            AddMissingRequiredCustomizations(collectionObject.customizations);

            // update the collection to have valid items
            foreach (KeyValuePair<AvatarCustomizationType, string> pair in collectionObject.customizations)
            {
                // Skip bottom and shoes so they don't get replaced by invalid defaults
                if (pair.Key == AvatarCustomizationType.Bottom ||
                    pair.Key == AvatarCustomizationType.Shoes ||
                    pair.Key == AvatarCustomizationType.GenderLookAlikeMale_Bottom ||
                    pair.Key == AvatarCustomizationType.GenderLookAlikeMale_Shoes ||
                    pair.Key == AvatarCustomizationType.GenderLookAlikeFemale_Bottom ||
                    pair.Key == AvatarCustomizationType.GenderLookAlikeFemale_Shoes ||
                    pair.Key == AvatarCustomizationType.WhateverElseNonHead ||
                    pair.Key == AvatarCustomizationType.WhateverFaceStuff ||
                    pair.Key == AvatarCustomizationType.TransformFace ||
                    pair.Key == AvatarCustomizationType.TransformBodyColor ||
                    pair.Key == AvatarCustomizationType.TransformBody)
                {
                    continue;
                }

                // Allow "none" for these slots since "none" is a valid value for them
                if (pair.Key == AvatarCustomizationType.FacialAccessory ||
                    pair.Key == AvatarCustomizationType.EyeAccessory ||
                    pair.Key == AvatarCustomizationType.HairStyle)
                {
                    // "none" is accepted for these three slots in any letter case; any other value
                    // goes through the checks below.
                    if (pair.Value.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                bool isEmpty =
                    string.IsNullOrEmpty(pair.Value);

                // Only whether a GUID is found matters; the GUID itself is discarded.
                bool exists = compendiumLoader.TryGetGuid("avatar-compendium_0.0", pair.Value, out _);

                // A missing key leaves amount at 0, so an item absent from items counts as not
                // owned.
                items.TryGetValue(pair.Value, out int amount);

                bool owned = amount > 0;

                // The item's look is derived from its name by Outfit.ItemToAvatarLookType and must
                // equal the outfit's look.
                bool correctItemLook = Outfit.ItemToAvatarLookType(pair.Value) == collectionObject.look;

                bool replaceItem = isEmpty || !exists || !owned || !correctItemLook;

                if (replaceItem)
                {
                    Console.WriteLine($"{pair.Value} replaced because empty:{isEmpty} || !exists: {!exists} || !owned: {!owned}");

                    // We're leaving accessories as none if not owned
                    //  so they don't get replaced with other items.
                    if (pair.Key == AvatarCustomizationType.FacialAccessory ||
                        pair.Key == AvatarCustomizationType.EyeAccessory)
                    {
                        replacements.Add(pair.Key, "none");
                        continue;
                    }

                    foreach (KeyValuePair<string, int> item in items)
                    {
                        bool correctSlot =
                            Outfit.ItemToCustomizationType(item.Key) == pair.Key;
                        bool correctLook =
                            Outfit.ItemToAvatarLookType(item.Key) == collectionObject.look;

                        if (correctSlot && correctLook)
                        {
                            replacements.Add(pair.Key, item.Key);
                            replaceItem = false;
                            break;
                        }
                    }

                    if (replaceItem)
                    {
                        // If there wasn't another item that matches this up, then we just need to remove the invalid item
                        replacements.Add(pair.Key, "none");
                    }
                }
            }

            foreach (var replacement in replacements)
            {
                // Replace the items in the original collection with the clean replacements
                collectionObject.customizations[replacement.Key] = replacement.Value;
            }

            // A replacement count above zero means at least one slot changed, which is when a
            // caller passing true wants the outfit saved again.
            if (flagDirtyIfChanged && replacements.Count > 0)
            {
                lock (cacheLock)
                {
                    dirtyCollections.Add(collectionObject.collectionID);
                }
            }

            return collectionObject;
        }

        /// <summary>
        /// Returns the look of the first '_'-separated segment that is exactly "m" or "f", matched
        /// case-sensitively. For example, "hair_f_02" gives FEMALE, "m_f" gives MALE and "hair02"
        /// gives Unknown.
        /// </summary>
        public static AvatarLookType ItemToLookType(string item)
        {
            string[] splitID = item.Split('_');

            foreach (var value in splitID)
            {
                if (value == "m") { return AvatarLookType.MALE; }
                if (value == "f") { return AvatarLookType.FEMALE; }
            }

            return AvatarLookType.Unknown;
        }
    }
}
