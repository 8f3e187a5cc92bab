/*
 * Represents a deck and converts it to and from the platform's collection form: ToData packs the
 * cosmetic and validity fields into one comma-joined metadata string and copies the cards into the
 * items, and FromData splits that string back by position. Two static importers build a deck from
 * debug text, either the JSON of a DeckInfo or a list of counts and card ids, and report parse
 * failures through the onError callback and a false result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;

namespace SharedSDKUtils
{
    // A player's deck. Stored on the platform as a collection whose items are the cards and whose metadata is
    // "deck,coin,deckBox,sleeve,deckDefinitionID,CreationSource,IterationCount,valid,validExpanded".
    public class DeckInfo : ICollectionObject
    {
        public string id;
        public string deckName;
        public string coin;
        public string deckBox;
        public string sleeve;
        public string deckDefinitionID;
        public string CreationSource;
        public int IterationCount;
        public bool valid;
        public bool validExpanded;
        /// <summary>
        /// Card id to copy count; it starts empty so a new deck never has a null map.
        /// </summary>
        public Dictionary<string, int> cards = new Dictionary<string, int>();

        /// <summary>
        /// collectionID reads and writes the id field, so setting either changes both.
        /// </summary>
        public string collectionID
        {
            get => id;
            set => id = value;
        }

        public string metadataTag => "deck";

        public CollectionData ToData()
        {
            // The tag goes first so positions match FromData: 0 tag, 1 coin, 2 deckBox, 3 sleeve,
            // 4 deckDefinitionID, 5 CreationSource, 6 IterationCount, 7 valid, 8 validExpanded.
            // Null strings join as empty and bools as True or False, e.g. coin "c1", others null,
            // count 2, valid true, validExpanded false gives "deck,c1,,,,,2,True,False". String
            // fields must hold no commas or later positions shift. Cards are copied, so later
            // edits to cards leave the returned data unchanged.
            return new CollectionData
            {
                id = id,
                name = deckName,
                metadata = string.Join(",", metadataTag, coin, deckBox, sleeve, deckDefinitionID, CreationSource, IterationCount, valid, validExpanded),
                items = new ConcurrentDictionary<string, int>(cards),
            };
        }

        /// <summary>
        /// onError is not used here; a bad or short metadata string still yields a deck with
        /// defaults.
        /// </summary>
        public ICollectionObject FromData(CollectionData data, Action<ErrorResponse> onError)
        {
            // A null input yields null, not an empty deck.
            if (data == null)
            {
                return null;
            }

            // Null metadata is treated as empty, which splits into a single empty part.
            string[] parts = (data.metadata ?? "").Split(',');
            // Positions past the end read as empty strings; position 0, the tag, is never checked.
            string Part(int index) => index < parts.Length ? parts[index] : "";
            // TryParse leaves 0 or false on failure, e.g. metadata "deck,c" gives IterationCount
            // 0, valid false and validExpanded false.
            int.TryParse(Part(6), out int iterationCount);
            bool.TryParse(Part(7), out bool isValid);
            bool.TryParse(Part(8), out bool isValidExpanded);

            // Returns a new DeckInfo instead of filling this one, so callers must use the result;
            // null items give an empty card map, otherwise the items are copied.
            return new DeckInfo
            {
                id = data.id,
                deckName = data.name,
                coin = Part(1),
                deckBox = Part(2),
                sleeve = Part(3),
                deckDefinitionID = Part(4),
                CreationSource = Part(5),
                IterationCount = iterationCount,
                valid = isValid,
                validExpanded = isValidExpanded,
                cards = data.items == null ? new Dictionary<string, int>() : new Dictionary<string, int>(data.items),
            };
        }

        // The debug deck string is the JSON of a DeckInfo; the imported deck gets a new collection id.
        public static bool TryImportDeckStringDebug(string deckString, out DeckInfo deck, Action<ErrorResponse> onError)
        {
            // Only JsonException is caught; it clears deck, reports InvalidParameters with the
            // parser's message and returns false.
            try
            {
                deck = JsonConvert.DeserializeObject<DeckInfo>(deckString);
            }
            catch (JsonException e)
            {
                deck = null;
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessage.ErrorMessageType.InvalidParameters, $"failed to read deck string: {e.Message}"));
                return false;
            }

            // A null result, as from the text "null", or a deck with no cards fails the same way.
            if (deck?.cards == null || deck.cards.Count == 0)
            {
                deck = null;
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse((int)ErrorMessage.ErrorMessageType.InvalidParameters, "deck string holds no cards"));
                return false;
            }

            // Clearing id keeps the imported deck from pointing at the collection it came from;
            // every other field, including the validity flags, is kept as given.
            deck.id = null;
            return true;
        }

        // The deck editor string lists one "<count> <cardId>" per line.
        public static bool TryImportDeckEditorCardsString(string deckString, out DeckInfo deck, Action<ErrorMessage.ErrorMessageType> onError)
        {
            // deck stays null on every failure path.
            deck = null;
            var cards = new Dictionary<string, int>();
            // A null string is treated as empty and then fails for having no cards; a carriage
            // return left after splitting on newlines is removed by Trim.
            foreach (string line in (deckString ?? "").Split('\n'))
            {
                // Splits into at most two fields at the first space or tab, so the card id is the
                // rest of the line and may itself contain spaces.
                string[] fields = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines are skipped.
                if (fields.Length == 0)
                {
                    continue;
                }

                // A line with no card id, a non-numeric count or a count of zero or less fails the
                // whole import, e.g. "0 abc" or "abc" alone.
                if (fields.Length != 2 || !int.TryParse(fields[0], out int count) || count <= 0)
                {
                    onError?.Invoke(ErrorMessage.ErrorMessageType.InvalidParameters);
                    return false;
                }

                string cardId = fields[1].Trim();
                // Repeated card ids add up: "2 x" and then "1 x" give x -> 3.
                cards[cardId] = cards.TryGetValue(cardId, out int existing) ? existing + count : count;
            }

            // Input of only blank lines fails here as empty.
            if (cards.Count == 0)
            {
                onError?.Invoke(ErrorMessage.ErrorMessageType.InvalidParameters);
                return false;
            }

            // Only cards is set; name, id and cosmetics stay at their defaults.
            deck = new DeckInfo { cards = cards };
            return true;
        }
    }
}
