// Stand-in for the card game's rules engine (MatchLogic): the match board (players, zones, lookups, copies).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MatchLogic
{
    public class MatchBoard
    {
        private static readonly BoardPos[,] Sides =
        {
            { BoardPos.p1Deck, BoardPos.p2Deck }, { BoardPos.p1Hand, BoardPos.p2Hand }, { BoardPos.p1Active, BoardPos.p2Active },
            { BoardPos.p1Bench, BoardPos.p2Bench }, { BoardPos.p1Prize, BoardPos.p2Prize }, { BoardPos.p1Discard, BoardPos.p2Discard },
            { BoardPos.p1LostZone, BoardPos.p2LostZone }, { BoardPos.p1HiddenPending, BoardPos.p2HiddenPending },
            { BoardPos.p1VisiblePending, BoardPos.p2VisiblePending },
        };

        public Dictionary<string, bool> featureSet = new Dictionary<string, bool>();
        public string matchID;
        public bool isGameOver;
        // 1 or 2 once a player has won, else 0.
        public int winner;
        public List<string> abilityBlockList = new List<string>();
        public BoardEntity boardEntity;
        public PlayerEntity player1;
        public PlayerEntity player2;
        public CardEntity p1Active;
        public CardEntity p2Active;
        public CardEntity stadium;
        public List<CardEntity> p1Deck = new List<CardEntity>();
        public List<CardEntity> p2Deck = new List<CardEntity>();
        public List<CardEntity> p1Hand = new List<CardEntity>();
        public List<CardEntity> p2Hand = new List<CardEntity>();
        public List<CardEntity> p1Bench = new List<CardEntity>();
        public List<CardEntity> p2Bench = new List<CardEntity>();
        public List<CardEntity> p1Prize = new List<CardEntity>();
        public List<CardEntity> p2Prize = new List<CardEntity>();
        public List<CardEntity> p1Discard = new List<CardEntity>();
        public List<CardEntity> p2Discard = new List<CardEntity>();
        public List<CardEntity> p1LostZone = new List<CardEntity>();
        public List<CardEntity> p2LostZone = new List<CardEntity>();
        public List<CardEntity> p1HiddenPending = new List<CardEntity>();
        public List<CardEntity> p2HiddenPending = new List<CardEntity>();
        public List<CardEntity> p1VisiblePending = new List<CardEntity>();
        public List<CardEntity> p2VisiblePending = new List<CardEntity>();

        public MatchBoard()
        {
        }

        public MatchBoard(Dictionary<string, bool> featureSet)
        {
            this.featureSet = featureSet ?? new Dictionary<string, bool>();
        }

        internal static bool IsPlayer1Pos(BoardPos pos) => Enumerable.Range(0, Sides.GetLength(0)).Any(i => Sides[i, 0] == pos);

        internal static bool IsInPlayPos(BoardPos pos) => pos == BoardPos.p1Active || pos == BoardPos.p2Active || pos == BoardPos.p1Bench || pos == BoardPos.p2Bench || pos == BoardPos.stadium;

        // Decks and prizes are hidden from both players, a hand from the opponent.
        internal static bool IsHiddenFrom(BoardPos pos, bool viewerIsPlayer1)
        {
            return pos == BoardPos.p1Deck || pos == BoardPos.p2Deck || pos == BoardPos.p1Prize || pos == BoardPos.p2Prize
                || ((pos == BoardPos.p1Hand || pos == BoardPos.p1HiddenPending) && !viewerIsPlayer1)
                || ((pos == BoardPos.p2Hand || pos == BoardPos.p2HiddenPending) && viewerIsPlayer1);
        }

        internal static BoardPos SideOf(BoardPos player1Pos, bool isPlayer1)
        {
            for (var i = 0; i < Sides.GetLength(0); i++)
            {
                if (Sides[i, 0] == player1Pos || Sides[i, 1] == player1Pos)
                {
                    return Sides[i, isPlayer1 ? 0 : 1];
                }
            }
            return player1Pos;
        }

        // The list of a per-player zone; null for the single-card and unprefixed positions.
        internal List<CardEntity> Zone(BoardPos pos)
        {
            switch (pos)
            {
                case BoardPos.p1Deck: return p1Deck;
                case BoardPos.p2Deck: return p2Deck;
                case BoardPos.p1Hand: return p1Hand;
                case BoardPos.p2Hand: return p2Hand;
                case BoardPos.p1Bench: return p1Bench;
                case BoardPos.p2Bench: return p2Bench;
                case BoardPos.p1Prize: return p1Prize;
                case BoardPos.p2Prize: return p2Prize;
                case BoardPos.p1Discard: return p1Discard;
                case BoardPos.p2Discard: return p2Discard;
                case BoardPos.p1LostZone: return p1LostZone;
                case BoardPos.p2LostZone: return p2LostZone;
                case BoardPos.p1HiddenPending: return p1HiddenPending;
                case BoardPos.p2HiddenPending: return p2HiddenPending;
                case BoardPos.p1VisiblePending: return p1VisiblePending;
                case BoardPos.p2VisiblePending: return p2VisiblePending;
                default: return null;
            }
        }

        private IEnumerable<List<CardEntity>> Zones() => Sides.Cast<BoardPos>().Select(Zone).Where(zone => zone != null);

        internal IEnumerable<CardEntity> RootCards() => Zones().SelectMany(zone => zone).Concat(new[] { p1Active, p2Active, stadium }).Where(card => card != null);

        internal List<CardEntity> AllCards()
        {
            var cards = new List<CardEntity>();
            foreach (var root in RootCards())
            {
                AddWithAttachments(root, cards);
            }
            return cards;
        }

        private static void AddWithAttachments(CardEntity card, List<CardEntity> cards)
        {
            cards.Add(card);
            foreach (var attached in card.AllAttachedCards())
            {
                AddWithAttachments(attached, cards);
            }
        }

        public List<MatchEntity> AllEntityList()
        {
            var entities = new List<MatchEntity> { boardEntity, player1, player2 }.Where(entity => entity != null).ToList();
            entities.AddRange(AllCards());
            return entities;
        }

        // Unprefixed positions give both players' cards, player 2's first (the offline bot searches them for its own).
        public List<MatchEntity> GetEntitiesByPos(BoardPos pos)
        {
            switch (pos)
            {
                case BoardPos.p1Active: return ActiveOrPlayer(p1Active, player1);
                case BoardPos.p2Active: return ActiveOrPlayer(p2Active, player2);
                case BoardPos.stadium: return Single(stadium);
                case BoardPos.board: return Single(boardEntity);
                case BoardPos.Hand: return Both(p2Hand, p1Hand);
                case BoardPos.Deck:
                case BoardPos.DeckBottom: return Both(p2Deck, p1Deck);
                case BoardPos.Discard: return Both(p2Discard, p1Discard);
                case BoardPos.Prizes: return Both(p2Prize, p1Prize);
                case BoardPos.LostZone: return Both(p2LostZone, p1LostZone);
                case BoardPos.Limbo: return Both(p2HiddenPending, p2VisiblePending, p1HiddenPending, p1VisiblePending);
                case BoardPos.ActiveW: return Single(p2Active).Concat(Single(p1Active)).ToList();
                case BoardPos.BenchW: return Both(p2Bench, p1Bench);
                default: return new List<MatchEntity>(Zone(pos) ?? new List<CardEntity>());
            }
        }

        private static List<MatchEntity> Single(MatchEntity entity) => entity == null ? new List<MatchEntity>() : new List<MatchEntity> { entity };

        private static List<MatchEntity> Both(params List<CardEntity>[] zones) => zones.SelectMany(zone => zone).Where(card => card != null).Cast<MatchEntity>().ToList();

        // The active card; while there is none (set-up) the player, so that an operation can still name its origin.
        private static List<MatchEntity> ActiveOrPlayer(CardEntity active, PlayerEntity player) => Single((MatchEntity)active ?? player);

        public MatchEntity GetEntityByID(string entityID) => AllEntityList().FirstOrDefault(entity => entity.entityID == entityID);

        public MatchAction GetActionByGUID(string actionGuid)
        {
            foreach (var entity in AllEntityList())
            {
                var actions = entity is CardEntity card ? card.GetAllActions().Concat(card.GetTemporaryActions()) : entity.GetAllActions();
                var action = actions.FirstOrDefault(candidate => candidate.actionGuid == actionGuid);
                if (action != null)
                {
                    return action;
                }
            }
            return null;
        }

        public List<string> AllCardIDs() => AllCards().Select(card => card.cardSourceID).ToList();

        public List<string> Player1CardIDs() => AllCards().Where(card => card.isPlayer1).Select(card => card.cardSourceID).ToList();

        public List<string> Player2CardIDs() => AllCards().Where(card => !card.isPlayer1).Select(card => card.cardSourceID).ToList();

        // Places an entity received from the server. A card leaves wherever it and its attachments were; a card that
        // lands where the viewer cannot see it is replaced by a hidden card, which is returned.
        public CardEntity SetRootEntities(MatchEntity entity, BoardPos pos, bool isPlayer1)
        {
            switch (entity)
            {
                case BoardEntity board:
                    boardEntity = board;
                    return null;
                case PlayerEntity player:
                    if (player.isPlayer1)
                    {
                        player1 = player;
                    }
                    else
                    {
                        player2 = player;
                    }
                    return null;
            }
            var card = (CardEntity)entity;
            CardEntity hidden = null;
            if (card.entityID != CardEntity.Hidden)
            {
                RemoveCards(new HashSet<string>(card.AllAttachedCards().Select(attached => attached.entityID)) { card.entityID });
                if (IsHiddenFrom(pos, isPlayer1))
                {
                    hidden = new CardEntity(CardEntity.Hidden, pos, card.previousPos, pos, this);
                }
            }
            Place(hidden ?? card, pos);
            return hidden;
        }

        internal void RemoveCards(HashSet<string> entityIDs)
        {
            foreach (var card in AllCards())
            {
                card.attachedEnergy.RemoveAll(attached => entityIDs.Contains(attached.entityID));
                card.attachedTools.RemoveAll(attached => entityIDs.Contains(attached.entityID));
                card.attachedPokemon.RemoveAll(attached => entityIDs.Contains(attached.entityID));
            }
            foreach (var zone in Zones())
            {
                zone.RemoveAll(card => card != null && entityIDs.Contains(card.entityID));
            }
            p1Active = p1Active != null && entityIDs.Contains(p1Active.entityID) ? null : p1Active;
            p2Active = p2Active != null && entityIDs.Contains(p2Active.entityID) ? null : p2Active;
            stadium = stadium != null && entityIDs.Contains(stadium.entityID) ? null : stadium;
        }

        internal void Place(CardEntity card, BoardPos pos)
        {
            switch (pos)
            {
                case BoardPos.p1Active:
                    p1Active = card;
                    break;
                case BoardPos.p2Active:
                    p2Active = card;
                    break;
                case BoardPos.stadium:
                    stadium = card;
                    break;
                default:
                    Zone(pos)?.Add(card);
                    break;
            }
        }

        public void ChangePlayers(PlayerEntity newPlayer1, PlayerEntity newPlayer2)
        {
            player1 = newPlayer1;
            player2 = newPlayer2;
            foreach (var card in AllCards())
            {
                card.ownerPlayerId = (card.isPlayer1 ? player1 : player2)?.ownerPlayerId;
            }
        }

        // Swaps the two sides of the board, then seats the given players.
        public void FlipPlayers(PlayerEntity newPlayer1, PlayerEntity newPlayer2)
        {
            var cards = AllCards();
            var roots = RootCards().ToList();
            RemoveCards(new HashSet<string>(roots.Select(card => card.entityID)));
            foreach (var card in cards)
            {
                card.isPlayer1 = !card.isPlayer1;
                card.currentPos = SideOf(card.currentPos, card.isPlayer1);
                card.previousPos = SideOf(card.previousPos, card.isPlayer1);
            }
            foreach (var root in roots)
            {
                Place(root, root.currentPos);
            }
            ChangePlayers(newPlayer1, newPlayer2);
        }

        public void ChangeTurns(int playerTurn)
        {
            boardEntity.SetMetaData(MetaDataKey.isPlayer1Turn, playerTurn);
            boardEntity.SetMetaData(MetaDataKey.ActivePlayerID, playerTurn);
            boardEntity.SetMetaData(MetaDataKey.GamePhase, (int)MatchGamePhase.DrawStep);
        }

        public void SkipSetup()
        {
            foreach (var player in new[] { player1, player2 })
            {
                player.SetMetaData(MetaDataKey.TurnNumber, Math.Max(1, player.GetMetaData(MetaDataKey.TurnNumber, 0, true)));
            }
            boardEntity.SetMetaData(MetaDataKey.round, Math.Max(1, boardEntity.GetMetaData(MetaDataKey.round, 0, true)));
            boardEntity.SetMetaData(MetaDataKey.GamePhase, (int)MatchGamePhase.DrawStep);
        }

        public void SetBoardMatchMode(MatchMode matchMode)
        {
            boardEntity.SetMetaData(MetaDataKey.MatchMode, matchMode.ToString());
        }

        // The stand-in keeps neither the start time nor the coin state: no rule reads them.
        public void UpdateMatchBoardWithOverriddenEntityMatchStartTimes(DateTime startTime)
        {
        }

        public void SetCoinState(int state)
        {
        }

        public void DisableTutorial()
        {
            SetBoardMatchMode(MatchMode.None);
        }

        public bool IsPlayerWinner(bool isPlayer1) => winner == (isPlayer1 ? 1 : 2);

        public MatchBoard CopyMatchBoard()
        {
            return JsonConvert.DeserializeObject<MatchBoard>(JsonConvert.SerializeObject(this, DeserializeResolver.settings), DeserializeResolver.settings);
        }

        public void ClearCachedEffects()
        {
            AllEntityList().ForEach(entity => entity.cachedAppliedEffectList.Clear());
        }

        // Rebuilds each entity's effects in force: those applied by an entity whose abilities are blocked do not count.
        public void GenerateEffectBlockerList(StateInformation state)
        {
            foreach (var entity in AllEntityList())
            {
                entity.cachedAppliedEffectList.Clear();
                entity.cachedAppliedEffectList.AddRange(entity.appliedStatusEffects.Where(effect => !abilityBlockList.Contains(effect.appliedByEntityID)));
            }
        }

        // The entities whose abilities are blocked: those under a sub-action blocking effect.
        public void GenerateBlockAbilityList(StateInformation state)
        {
            abilityBlockList = AllEntityList().Where(entity => entity.appliedStatusEffects.Exists(effect => effect.statusEffect is BlockSubActionEffects))
                .Select(entity => entity.entityID).ToList();
        }

        public void SetAbilityBlockers(List<string> blockedEntityIDs)
        {
            abilityBlockList = blockedEntityIDs ?? new List<string>();
        }

        public List<AppliedStatusEffect> GetAppliedOrVisualStatusEffects(MatchEntity entity, StateInformation state)
        {
            return new List<AppliedStatusEffect>(entity?.appliedStatusEffects ?? new List<AppliedStatusEffect>());
        }

        public string PrintBoard() => Print(false);

        // The tutorial view: what is in play and in the hands.
        public string PrintFTUEBoard() => Print(true);

        private string Print(bool inPlayAndHands)
        {
            var sb = new StringBuilder();
            foreach (var side in new[] { true, false })
            {
                var player = side ? player1 : player2;
                sb.AppendLine($"{player?.userName} ({player?.ownerPlayerId}) prizes left: {(side ? p1Prize : p2Prize).Count}");
                sb.AppendLine($"  active: {Describe(side ? p1Active : p2Active)}");
                sb.AppendLine($"  bench: {string.Join(", ", (side ? p1Bench : p2Bench).Select(Describe))}");
                sb.AppendLine($"  hand: {string.Join(", ", (side ? p1Hand : p2Hand).Select(Describe))}");
                if (!inPlayAndHands)
                {
                    sb.AppendLine($"  deck: {(side ? p1Deck : p2Deck).Count} cards");
                    sb.AppendLine($"  discard: {string.Join(", ", (side ? p1Discard : p2Discard).Select(Describe))}");
                }
            }
            sb.AppendLine($"stadium: {Describe(stadium)}");
            return sb.ToString();
        }

        private static string Describe(CardEntity card)
        {
            if (card == null)
            {
                return "-";
            }
            var attached = card.AllAttachedCards().Select(Describe).ToList();
            return $"{card.cardName ?? card.cardSourceID}" + (card.damageCounters > 0 ? $" [{card.damageCounters * 10} damage]" : "")
                + (attached.Count > 0 ? $" (+{string.Join(", ", attached)})" : "");
        }
    }
}
