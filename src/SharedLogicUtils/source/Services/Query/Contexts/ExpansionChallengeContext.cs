/*
 * One context type for expansion challenge queries, with generic bool, string and int slots beside
 * typed fields for the tier track, deck configs, card sets and XP source.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes.ExpansionChallenge;
using SharedLogicUtils.source.DataTypes.ServerAnalytics;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class ExpansionChallengeContext : RainierContext
    {
        public bool boolValue;
        public string stringValue;
        public int intValue;
        /// <summary>
        /// Which reward track, FREE or the pass one, the query concerns.
        /// </summary>
        public TierRewardType tierTrack;
        public string archive;
        public bool verbose;
        public List<string> deckDefinitionConfigs;
        public string[] cardSets;
        public ProgressionSource xpSource;

        public ExpansionChallengeContext(string query) : base(query)
        {
        }
    }
}
