/*
 * Serves shop offerings and purchases locally in place of a networked ICommerceService. Offerings
 * come from JSON files, found by walking up from the current directory to a folder containing
 * ShopOfferings and then reading ShopOfferings/Test/0.0. Every purchase is answered PAID. Each
 * purchase call also records per-offering counts in memory, which GetPurchaseCountsAsync filters
 * by the requested ids.
 */
using ClientNetworking.Models.Commerce;
using Newtonsoft.Json;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Commerce.Implementations
{
        public class MockCommerceService : ICommerceService
    {
        /// <summary>
        /// Counts per shop offering id, kept for the life of this instance and shared between
        /// PurchaseCatalogAsync and GetPurchaseCountsAsync.
        /// </summary>
        private readonly Dictionary<string, PurchaseCountInfo> _purchaseCounts = new Dictionary<string, PurchaseCountInfo>();

        // If we build client sdk as part of the client, we will need to update this
        const int BuiltClientDirectoryDepth = 7;

        public Action<System.Collections.ObjectModel.ReadOnlyDictionary<string, int>> onPurchaseSuccess { get; set; }

        public Task<Dictionary<string, RainierShopOffering>> GetActiveShopOfferingsAsync(Action<ErrorResponse> onError)
        {
            // The files are read again on every call. ToDictionary throws ArgumentException if two
            // loaded offerings share a shopOfferingId.
            return Task.FromResult(LoadCommerceProducts().ToDictionary(offering => offering.shopOfferingId));
        }

        

        public Task<RainierPurchaseShopOfferingsResponse> PurchaseCatalogAsync(Dictionary<string, int> purchases, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            foreach (KeyValuePair<string, int> offeringEntry in purchases)
            {
                // Counts calls, not quantities. The first purchase of an id stores a count of 1
                // whatever the quantity, and each later one increments purchaseCount on the entry
                // read from the dictionary.
                if (!_purchaseCounts.TryGetValue(offeringEntry.Key, out PurchaseCountInfo purchaseCount))
                {
                    const int initialPurchaseCount = 1;

                    _purchaseCounts[offeringEntry.Key] = new PurchaseCountInfo(string.Empty,
                                                                               offeringEntry.Key,
                                                                               initialPurchaseCount);
                }
                else
                {
                    purchaseCount.purchaseCount++;
                }
            }
            
            // Returns PAID for any input, including ids that were never loaded as offerings.
            return Task.FromResult(new RainierPurchaseShopOfferingsResponse
            {
                purchaseStatus = PurchaseStatus.PAID.ToString()
            });
        }

        public Task<BatchPurchaseCountsResponse> GetPurchaseCountsAsync(BatchPurchaseCountsRequest purchaseCountsRequest, Action<ErrorResponse> onError)
        {
            // An id that was never purchased has no entry and is simply absent from the response.
            return Task.FromResult(new BatchPurchaseCountsResponse(
                                       _purchaseCounts.Values.Where(pCount => purchaseCountsRequest.shopOfferingIds.Contains(pCount.shopOfferingId))
                                                      .ToList()));
        }

        private List<RainierShopOffering> LoadCommerceProducts()
        {
            // The search stops at the first directory, starting from the working directory, that
            // has a ShopOfferings subfolder.
            var pathToBalance = Path.Combine(GetWorkspacePath("ShopOfferings", BuiltClientDirectoryDepth),
                                               Path.Combine("ShopOfferings", "Test", "0.0"));

            var shopPathFiles         = Directory.GetFiles(pathToBalance);
            var shopOfferings         = new List<RainierShopOffering>();

            foreach (var pathToFile in shopPathFiles)
            {
                // A file that fails to read or parse is logged and skipped, so one bad document
                // only removes its own offerings.
                try
                {
                    var shopOfferingDocument = JsonConvert.DeserializeObject<CommerceDoc>(File.ReadAllText(pathToFile));
                    foreach (RainierShopOffering shopOffering in shopOfferingDocument.shopOfferings)
                    {
                        shopOfferings.Add(shopOffering);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Unable to parse commerce doc {pathToFile} due to: {e}");
                }
            }

            return shopOfferings;
        }

        private string GetWorkspacePath(string directoryToFind, int maxParentDirectoryAttempts)
        {
            var currentDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());

            // With maxParentDirectoryAttempts of 7, the loop checks the working directory and its
            // six nearest ancestors. Running past the filesystem root throws from the null Parent
            // check before the loop ends.
            for (var i = 1; i <= maxParentDirectoryAttempts; i++)
            {
                if (currentDirectory.GetDirectories(directoryToFind).Any())
                    return currentDirectory.FullName;

                currentDirectory = currentDirectory.Parent ??
                                          throw new DirectoryNotFoundException(
                                              "Directory parent does not exist!");
            }

            throw new DirectoryNotFoundException($"No directory parent containing {directoryToFind} exists!");
        }
    }
}
