/*
 * Redeems inbox rewards through the service query layer and mirrors the granted items into the
 * client's local caches. A claim method builds a "redeem-inbox-item" InboxContext tagged with a
 * version, attaches deck definition and set names read from config, adds one item per dictionary
 * entry, and sends it with SelectQueryAsync. Each redeemed entry in the reply is applied first to
 * the owned-items cache and then to the wallet cache. Items that arrive with an unspecified type
 * are classified by looking up their client ID in named compendiums before they are cached.
 */
namespace RainierClientSDK.source.Inbox
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using RainierClientSDK.Query;
    using RainierClientSDK.source.Inventory.Deck;
    using RainierClientSDK.source.Query;
    using RainierClientSDK.source.Wallet;

    using SharedLogicUtils.CompendiumLoader;
    using SharedLogicUtils.Config;
    using SharedLogicUtils.DataTypes;
    using SharedLogicUtils.source.DataTypes;
    using SharedLogicUtils.source.Logging;
    using SharedLogicUtils.source.Services.Query.Contexts;
    using SharedLogicUtils.source.Services.Query.Responses;

    public class InboxQuery
    {
        private const string SOFT_CURRENCY_ID = "SCA";
        private const string HARD_CURRENCY_ID = "HCA";
        private const string TRADER_CURRENCY_ID = "TCA";
        private readonly IConfigLoader configLoader;
        private readonly IServiceQuery serviceQuery;
        private readonly ILogger logger;
        /// <summary>
        /// Looked up by compendium name and ID to infer the type of granted items whose type
        /// arrives unspecified.
        /// </summary>
        private readonly ICompendiumLoader compendiumLoader;
        private readonly DeckCollection deckCollection;
        private readonly WalletService walletService;
        private readonly RainierClientSDK.Inventory.OwnedItemsHelper ownedItemsHelper;

        public InboxQuery(IServiceQuery serviceQuery,
                         IConfigLoader configLoader,
                         RainierClientSDK.Inventory.OwnedItemsHelper ownedItemsHelper,
                         WalletService walletService,
                         ICompendiumLoader compendiumLoader,
                         DeckCollection deckCollection,
                         ILogger logger)
        {
            this.serviceQuery = serviceQuery;
            this.configLoader = configLoader;
            this.ownedItemsHelper = ownedItemsHelper;
            this.walletService = walletService;
            this.compendiumLoader = compendiumLoader;
            this.deckCollection = deckCollection;
            this.logger = logger;

        }

        /// <summary>
        /// Sends the claim tagged as context version 2.4.0; otherwise the body matches
        /// ClaimInboxRewards_V_0_0 line for line.
        /// </summary>
        public async Task<InboxServiceResponse> ClaimInboxRewards_V_2_4(
            Dictionary<string, string> rewardsByMessageIds,
            Action<ErrorResponse> onError = null,
            bool isVerbose = false)
        {
            // A null map returns an error 400 response at once, with no config reads and no
            // request; an empty map still sends a request that carries no items.
            if (rewardsByMessageIds != null)
            {
                var inboxContext = new InboxContext("redeem-inbox-item")
                {
                    contextVersion = new SemVer(2, 4, 0),
                    verbose = isVerbose
                };

                // Both config lookups are awaited one after the other before the request, and
                // their failures go to the same onError callback.
                var deckDefinitionConfigs = await QueryUtils.GetDeckDefinitionNamesAsync(configLoader, onError);
                var setNames = await QueryUtils.GetSetNamesAsync(configLoader, onError);
                inboxContext.deckDefinitionConfigs = deckDefinitionConfigs;
                inboxContext.setNames = setNames;

                // Adds one context item per entry, key then value, in the dictionary's enumeration
                // order.
                foreach (var currentReward in rewardsByMessageIds)
                {
                    inboxContext.AddInboxItem(currentReward.Key, currentReward.Value);
                }
                // The lambda forwards errors only when onError was given, so callers may pass
                // null.
                var inboxServiceResponse = await serviceQuery.SelectQueryAsync<InboxContext, InboxServiceResponse>(inboxContext, (ErrorResponse errorResponse) => onError?.Invoke(errorResponse));

                // A null reply, or one without redeemedItemData, skips all cache updates and is
                // returned unchanged, so callers can receive null.
                if (inboxServiceResponse != null && inboxServiceResponse.redeemedItemData != null)
                {
                    foreach (var claimResponseData in inboxServiceResponse.redeemedItemData)
                    {
                        // Inventory skips the four currency types and currency handles only them,
                        // so each granted item reaches at most one cache; the inventory pass may
                        // retype unspecified items, but never into a currency type.
                        this.UpdateCachedInventory(claimResponseData, this.ownedItemsHelper, this.logger);
                        UpdateCachedCurrency(claimResponseData, walletService, this.logger);
                    }
                }

                return inboxServiceResponse;
            }

            return new InboxServiceResponse
            {
                error = 400,
                message = "Cannot claim rewards with null rewardsByMessageIds"
            };
        }

        /// <summary>
        /// Identical to the 2.4 variant except that the context is tagged version 0.0.0.
        /// </summary>
        public async Task<InboxServiceResponse> ClaimInboxRewards_V_0_0(
            Dictionary<string, string> rewardsByMessageIds,
            Action<ErrorResponse> onError = null,
            bool isVerbose = false)
        {
            if (rewardsByMessageIds != null)
            {
                var inboxContext = new InboxContext("redeem-inbox-item")
                {
                    contextVersion = new SemVer(0, 0, 0),
                    verbose = isVerbose
                };

                var deckDefinitionConfigs = await QueryUtils.GetDeckDefinitionNamesAsync(configLoader, onError);
                var setNames = await QueryUtils.GetSetNamesAsync(configLoader, onError);
                inboxContext.deckDefinitionConfigs = deckDefinitionConfigs;
                inboxContext.setNames = setNames;

                foreach (var currentReward in rewardsByMessageIds)
                {
                    inboxContext.AddInboxItem(currentReward.Key, currentReward.Value);
                }
                var inboxServiceResponse = await serviceQuery.SelectQueryAsync<InboxContext, InboxServiceResponse>(inboxContext, (ErrorResponse errorResponse) => onError?.Invoke(errorResponse));

                if (inboxServiceResponse != null && inboxServiceResponse.redeemedItemData != null)
                {
                    foreach (var redeemedItemData in inboxServiceResponse.redeemedItemData)
                    {
                        this.UpdateCachedInventory(redeemedItemData, this.ownedItemsHelper, this.logger);
                        UpdateCachedCurrency(redeemedItemData, walletService, this.logger);
                    }
                }

                return inboxServiceResponse;
            }

            return new InboxServiceResponse
            {
                error = 400,
                message = "Cannot claim rewards with null rewardsByMessageIds"
            };
        }


        /// <summary>
        /// Adds each currency grant to the wallet cache, mapping the Soft, Hard, Trader and Referee
        /// item types to their CurrencyType; e.g. a Soft grant of 100 calls
        /// UpdateCachedCurrency(SoftCurrency, 100). Other item types match no case and are ignored.
        /// </summary>
        private static void UpdateCachedCurrency(
            InboxServiceResponse.ClaimResponseData claimResponseData,
            WalletService walletService, ILogger logger)
        {
            if (claimResponseData != null && claimResponseData.grantedItemData != null)
            {
                foreach (var itemData in claimResponseData.grantedItemData)
                {
                    switch (itemData.itemType)
                    {
                        case ItemData.ItemType.Soft:
                            walletService.UpdateCachedCurrency(CurrencyType.SoftCurrency, itemData.amount);
                            break;
                        case ItemData.ItemType.Hard:
                            walletService.UpdateCachedCurrency(CurrencyType.HardCurrency, itemData.amount);
                            break;
                        case ItemData.ItemType.Trader:
                            walletService.UpdateCachedCurrency(CurrencyType.TraderCurrency, itemData.amount);
                            break;
                        case ItemData.ItemType.Referee:
                            walletService.UpdateCachedCurrency(CurrencyType.RefereeCurrency, itemData.amount);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the granted items by index so each entry, after any type inference, can be stored
        /// back in its list slot, and adds non-currency items to the owned-items cache by client
        /// ID.
        /// </summary>
        private void UpdateCachedInventory(
            InboxServiceResponse.ClaimResponseData claimResponseData,
            RainierClientSDK.Inventory.OwnedItemsHelper ownedItemsHelper,
            ILogger logger)
        {
            if (claimResponseData != null && claimResponseData.grantedItemData != null)
            {
                for (int i = 0; i < claimResponseData.grantedItemData.Count; i++)
                {
                    var itemData = claimResponseData.grantedItemData[i];

                    if (itemData.itemType == ItemData.ItemType.Soft || itemData.itemType == ItemData.ItemType.Hard || itemData.itemType == ItemData.ItemType.Trader || itemData.itemType == ItemData.ItemType.Referee)
                    {
                        continue;
                    }

                    // Probes compendiums in a fixed order (booster, card, avatar, deck
                    // customization) and takes the first one holding the client ID; an ID found in
                    // none stays Unspecified but is still cached below.
                    if (itemData.itemType == ItemData.ItemType.Unspecified)
                    {
                        if (this.compendiumLoader.TryGetGuid("booster-compendium_0.0", itemData.clientId, out _))
                        {
                            itemData.itemType = ItemData.ItemType.Booster;
                        }
                        else if (this.compendiumLoader.TryGetGuid("card-compendium", itemData.clientId, out _))
                        {
                            itemData.itemType = ItemData.ItemType.Card;
                        }
                        else if (this.compendiumLoader.TryGetGuid("avatar-compendium_0.0", itemData.clientId, out _))
                        {
                            itemData.itemType = ItemData.ItemType.Avatar;
                        }
                        else if (this.compendiumLoader.TryGetGuid("deck-customization-compendium_0.0", itemData.clientId, out _))
                        {
                            // Inside deck customization the type comes from the ID prefix: IndexOf
                            // == 0 means the ID starts with it, so "cs..." gives sleeves, while
                            // "xcs" (index 1) matches nothing and stays Unspecified.
                            if (itemData.clientId.IndexOf("cs") == 0)
                            {
                                itemData.itemType = ItemData.ItemType.CosmeticSleeves;
                            }
                            else if (itemData.clientId.IndexOf("db") == 0)
                            {
                                itemData.itemType = ItemData.ItemType.CosmeticDeckBox;
                            }
                            else if (itemData.clientId.IndexOf("cn") == 0)
                            {
                                itemData.itemType = ItemData.ItemType.CosmeticDeckPlaymat;
                            }
                        }
                    }

                    // Checked after inference, so an empty client ID is logged as a warning and
                    // skipped without touching the cache or its list slot.
                    if (String.IsNullOrEmpty(itemData.clientId))
                    {
                        logger.Log("We've been asked to Update inventory cache with an empty ItemData.", LogFlag.Warning);
                        continue;
                    }

                    // Failures reported by the cache call are logged at Error level; the
                    // null-conditionals tolerate a null logger or response.
                    ownedItemsHelper.AddItemsToCacheByClientId(itemData.clientId, itemData.amount,
                        response => logger?.Log(response?.ToString(), LogFlag.Error));

                    // Stores the possibly retyped item back; if ItemData is a value type, the
                    // itemType change above exists only in the local copy until this write.
                    claimResponseData.grantedItemData[i] = itemData;
                }
            }
        }

        /// <summary>
        /// Returns the first key found for a GUID, probing the deck customization, booster, avatar
        /// and card compendiums in that order, which differs from the inference order in
        /// UpdateCachedInventory; on a full miss key is null.
        /// </summary>
        private bool TryGetCompendiumKey(string guid, out string key)
        {
            if (compendiumLoader.TryGetKey("deck-customization-compendium_0.0", guid, out key))
            {
                return true;
            }
            if (compendiumLoader.TryGetKey("booster-compendium_0.0", guid, out key))
            {
                return true;
            }
            if (compendiumLoader.TryGetKey("avatar-compendium_0.0", guid, out key))
            {
                return true;
            }
            if (compendiumLoader.TryGetKey("card-compendium", guid, out key))
            {
                return true;
            }
            key = null;
            return false;
        }

        /// <summary>
        /// Sets itemType from the first compendium holding the GUID, in the same order as
        /// TryGetCompendiumKey; returns false and leaves itemType unchanged when none matches.
        /// </summary>
        private bool TryPopulateItemData(ref ItemData itemData, string guid, out string key)
        {
            // A deck customization key without a cs, db or cn prefix does not return here; the
            // search moves on and key is overwritten by the later lookups.
            if (compendiumLoader.TryGetKey("deck-customization-compendium_0.0", guid, out key))
            {
                // For example, with key "db01" IndexOf("cs") is -1 and IndexOf("db") is 0, so the
                // item becomes CosmeticDeckBox.
                if (key.IndexOf("cs") == 0)
                {
                    itemData.itemType = ItemData.ItemType.CosmeticSleeves;
                    return true;
                }
                else if (key.IndexOf("db") == 0)
                {
                    itemData.itemType = ItemData.ItemType.CosmeticDeckBox;
                    return true;
                }
                else if (key.IndexOf("cn") == 0)
                {
                    itemData.itemType = ItemData.ItemType.CosmeticDeckPlaymat;
                    return true;
                }
            }
            if (compendiumLoader.TryGetKey("booster-compendium_0.0", guid, out key))
            {
                itemData.itemType = ItemData.ItemType.Booster;
                return true;
            }
            if (compendiumLoader.TryGetKey("avatar-compendium_0.0", guid, out key))
            {
                itemData.itemType = ItemData.ItemType.Avatar;
                return true;
            }
            if (compendiumLoader.TryGetKey("card-compendium", guid, out key))
            {
                itemData.itemType = ItemData.ItemType.Card;
                return true;
            }
            return false;
        }
    }
}
