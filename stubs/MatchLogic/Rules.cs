// Stand-in for the card game's rules engine (MatchLogic): the plain rules a match runs by.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MatchLogic
{
    // Set-up: deal, each player chooses an active Basic, prizes. Each turn starts with a draw; then the player may play
    // Basics and a stadium, attach one energy (and tools), evolve, attack with the active card once its energy cost is
    // met (which ends the turn), or end the turn; concede at any time. A knock-out gives prizes; the game ends on the
    // last prize, on a player left without an active card, or on a concession.
    internal static class MatchRules
    {
        private const string ChooseActive = "ChooseActive";

        internal static bool IsOnTurn(MatchBoard board, bool isPlayer1)
        {
            return board.boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn) == (isPlayer1 ? 1 : 2);
        }

        private static bool InSetup(MatchBoard board) => board.boardEntity.GetMetaData<int>(MetaDataKey.round) == 0;

        private static PlayerEntity Player(MatchBoard board, bool isPlayer1) => isPlayer1 ? board.player1 : board.player2;

        private static BoardPos Pos(BoardPos player1Pos, bool isPlayer1) => MatchBoard.SideOf(player1Pos, isPlayer1);

        private static List<CardEntity> Zone(MatchBoard board, BoardPos player1Pos, bool isPlayer1) => board.Zone(Pos(player1Pos, isPlayer1));

        private static CardEntity Active(MatchBoard board, bool isPlayer1) => isPlayer1 ? board.p1Active : board.p2Active;

        private static bool IsEnergy(CardFormat format) => format == CardFormat.BasicEnergy || format == CardFormat.SpecialEnergy;

        private static bool IsBasicPokemon(CardEntity card) => card.GetCardFormat(null) == CardFormat.Pokemon && card.GetCardStage(null) == CardStage.Basic;

        // Why the operation may not be played now, or null.
        internal static string Validate(MatchBoard board, PlayerOperation operation)
        {
            if (board.isGameOver)
            {
                return "the game is over";
            }
            bool isPlayer1;
            if (board.player1?.ownerPlayerId == operation.accountID)
            {
                isPlayer1 = true;
            }
            else if (board.player2?.ownerPlayerId == operation.accountID)
            {
                isPlayer1 = false;
            }
            else
            {
                return "not a player of this match";
            }
            if (operation.operationType == OperationType.CONCEDE)
            {
                return null;
            }
            if (InSetup(board))
            {
                return "the players are still choosing their active cards";
            }
            if (!IsOnTurn(board, isPlayer1))
            {
                return "not the player's turn";
            }
            var fromHand = Zone(board, BoardPos.p1Hand, isPlayer1).Find(card => card.entityID == operation.originEntityID);
            var inPlay = new[] { Active(board, isPlayer1) }.Concat(Zone(board, BoardPos.p1Bench, isPlayer1)).Where(card => card != null);
            var target = inPlay.FirstOrDefault(card => card.entityID == operation.targetID);
            switch (operation.operationType)
            {
                case OperationType.END_TURN:
                case OperationType.END_TURN_TIMEOUT:
                    return null;
                case OperationType.PLACE_CARD:
                    if (fromHand == null)
                    {
                        return "the card is not in the player's hand";
                    }
                    var to = TargetPos(operation.targetPos, isPlayer1);
                    if (to == BoardPos.stadium)
                    {
                        return fromHand.GetCardFormat(board) == CardFormat.Stadium ? null : "only a stadium goes there";
                    }
                    if (!IsBasicPokemon(fromHand))
                    {
                        return "only a Basic Pokemon is played to the board";
                    }
                    if (to == Pos(BoardPos.p1Active, isPlayer1))
                    {
                        return Active(board, isPlayer1) == null ? null : "the active spot is taken";
                    }
                    if (to == Pos(BoardPos.p1Bench, isPlayer1))
                    {
                        return Zone(board, BoardPos.p1Bench, isPlayer1).Count < Player(board, isPlayer1).GetBenchLimit(null) ? null : "the bench is full";
                    }
                    return "not a place of the player's";
                case OperationType.ATTACH_CARD:
                    if (fromHand == null || target == null)
                    {
                        return "attach a card from the hand to one of the player's Pokemon in play";
                    }
                    var format = fromHand.GetCardFormat(board);
                    if (IsEnergy(format))
                    {
                        var player = Player(board, isPlayer1);
                        return player.energyAttachedThisTurn < player.GetEnergyLimit(null) ? null : "no more energy this turn";
                    }
                    if (format == CardFormat.Tool)
                    {
                        return target.attachedTools.Count == 0 ? null : "the Pokemon already holds a tool";
                    }
                    return "only energy and tools are attached";
                case OperationType.EVOLVE_CARD:
                    if (fromHand == null || target == null)
                    {
                        return "evolve one of the player's Pokemon in play with a card from the hand";
                    }
                    return fromHand.GetCardFormat(board) == CardFormat.Pokemon && fromHand.GetCardStage(null) != CardStage.Basic
                        && fromHand.cardSource.evolvesFrom == target.cardName ? null : $"{fromHand.cardName} does not evolve from {target.cardName}";
                case OperationType.USE_ACTION:
                    var attacker = Active(board, isPlayer1);
                    if (attacker == null || attacker.entityID != operation.originEntityID)
                    {
                        return "only the active card attacks";
                    }
                    if (!(attacker.GetActionByGUID(operation.actionGuid) is CardAction attack) || attack.actionType != ActionType.Attack)
                    {
                        return "the card has no such attack";
                    }
                    if (Active(board, !isPlayer1) == null)
                    {
                        return "the opponent has no active card";
                    }
                    var missing = new List<string>();
                    MatchUtils.EnergyValueContained(attacker.GetTotalEnergy(null), attack.energyCost, missing);
                    return missing.Count == 0 ? null : "not enough energy: missing " + string.Concat(missing);
                default:
                    return $"{operation.operationType} is not a move of the plain rules";
            }
        }

        private static BoardPos TargetPos(BoardPos pos, bool isPlayer1)
        {
            switch (pos)
            {
                case BoardPos.ActiveW: return Pos(BoardPos.p1Active, isPlayer1);
                case BoardPos.BenchW: return Pos(BoardPos.p1Bench, isPlayer1);
                default: return pos;
            }
        }

        // Plays a validated operation.
        internal static void Perform(MatchOperation operation)
        {
            var board = operation.workingBoard;
            var playerOperation = operation.playerOperation;
            var isPlayer1 = board.player1.ownerPlayerId == playerOperation.accountID;
            var fromHand = Zone(board, BoardPos.p1Hand, isPlayer1).Find(card => card.entityID == playerOperation.originEntityID);
            var target = board.GetEntityByID(playerOperation.targetID) as CardEntity;
            switch (playerOperation.operationType)
            {
                case OperationType.CONCEDE:
                    GameOver(operation, isPlayer1 ? 2 : 1, $"{Player(board, isPlayer1).userName} concedes");
                    break;
                case OperationType.END_TURN:
                case OperationType.END_TURN_TIMEOUT:
                    StartTurn(operation, !isPlayer1);
                    break;
                case OperationType.PLACE_CARD:
                    var to = TargetPos(playerOperation.targetPos, isPlayer1);
                    if (to == BoardPos.stadium && board.stadium != null)
                    {
                        Move(operation, board.stadium, Pos(BoardPos.p1Discard, board.stadium.isPlayer1));
                    }
                    Move(operation, fromHand, to);
                    break;
                case OperationType.ATTACH_CARD:
                    var isEnergy = IsEnergy(fromHand.GetCardFormat(board));
                    Player(board, isPlayer1).energyAttachedThisTurn += isEnergy ? 1 : 0;
                    Attach(operation, fromHand, target, isEnergy ? target.attachedEnergy : target.attachedTools, Player(board, isPlayer1));
                    break;
                case OperationType.EVOLVE_CARD:
                    Evolve(operation, fromHand, target);
                    break;
                case OperationType.USE_ACTION:
                    var attacker = Active(board, isPlayer1);
                    Attack(operation, attacker, (CardAction)attacker.GetActionByGUID(playerOperation.actionGuid), Active(board, !isPlayer1));
                    if (!board.isGameOver)
                    {
                        StartTurn(operation, !isPlayer1);
                    }
                    break;
            }
        }

        // Weakness doubles the damage; resistance takes 30 off.
        internal static int Damage(CardEntity attacker, CardAction attack, CardEntity defender)
        {
            var types = attacker.GetCardType(null);
            var damage = attack.damage;
            if (defender.GetCardWeakness(null).Overlaps(types))
            {
                damage *= defender.GetWeaknessValue(null);
            }
            if (defender.GetCardResistance(null).Overlaps(types))
            {
                damage -= defender.GetResistanceValue(null);
            }
            return Math.Max(0, damage);
        }

        private static void Attack(MatchOperation operation, CardEntity attacker, CardAction attack, CardEntity defender)
        {
            var damage = Damage(attacker, attack, defender);
            defender.damageCounters += damage / 10;
            operation.Record(new ActionModification(operation, $"{attacker.cardName} uses {attack.actionName} on {defender.cardName} for {damage}", new[] { attacker, defender }));
            if (defender.damageCounters * 10 >= defender.GetTotalHP(null))
            {
                KnockOut(operation, defender, attacker.isPlayer1);
            }
        }

        private static void KnockOut(MatchOperation operation, CardEntity card, bool byPlayer1)
        {
            var board = operation.workingBoard;
            var owner = card.isPlayer1;
            foreach (var attached in card.AllAttachedCards().ToList())
            {
                Move(operation, attached, Pos(BoardPos.p1Discard, owner));
            }
            card.damageCounters = 0;
            Move(operation, card, Pos(BoardPos.p1Discard, owner));
            var prizes = Zone(board, BoardPos.p1Prize, byPlayer1);
            for (var i = 0; i < (card.cardSource?.prizeValue ?? 1) && prizes.Count > 0; i++)
            {
                Move(operation, prizes[0], Pos(BoardPos.p1Hand, byPlayer1));
            }
            var bench = Zone(board, BoardPos.p1Bench, owner);
            if (prizes.Count == 0)
            {
                GameOver(operation, byPlayer1 ? 1 : 2, $"{Player(board, byPlayer1).userName} took the last prize");
            }
            else if (bench.Count == 0)
            {
                GameOver(operation, byPlayer1 ? 1 : 2, $"{Player(board, owner).userName} has no active card");
            }
            else
            {
                Move(operation, bench[0], Pos(BoardPos.p1Active, owner));
            }
        }

        private static void GameOver(MatchOperation operation, int winner, string reason)
        {
            operation.workingBoard.isGameOver = true;
            operation.workingBoard.winner = winner;
            operation.Record(new EndGameModification(operation, winner, reason));
        }

        private static void Move(MatchOperation operation, CardEntity card, BoardPos to)
        {
            var board = operation.workingBoard;
            var from = card.currentPos;
            board.RemoveCards(new HashSet<string> { card.entityID });
            card.previousPos = from;
            card.currentPos = to;
            card.currentParentEntityID = null;
            board.Place(card, to);
            operation.Record(new ActionModification(operation, $"{card.cardName} {from} -> {to}", new[] { card }));
        }

        private static void Attach(MatchOperation operation, CardEntity card, CardEntity target, List<CardEntity> attachments, PlayerEntity player)
        {
            operation.workingBoard.RemoveCards(new HashSet<string> { card.entityID });
            card.previousPos = card.currentPos;
            card.currentPos = target.currentPos;
            card.currentParentEntityID = target.entityID;
            attachments.Add(card);
            operation.Record(new ActionModification(operation, $"{card.cardName} attached to {target.cardName}", new MatchEntity[] { target, player }));
        }

        // The evolution takes the card's place, its damage and attachments; the card goes under it.
        private static void Evolve(MatchOperation operation, CardEntity evolution, CardEntity card)
        {
            var board = operation.workingBoard;
            var pos = card.currentPos;
            board.RemoveCards(new HashSet<string> { evolution.entityID, card.entityID });
            evolution.previousPos = evolution.currentPos;
            evolution.currentPos = pos;
            evolution.damageCounters = card.damageCounters;
            card.damageCounters = 0;
            evolution.attachedEnergy.AddRange(card.attachedEnergy);
            evolution.attachedTools.AddRange(card.attachedTools);
            evolution.attachedPokemon.AddRange(card.attachedPokemon);
            card.attachedEnergy.Clear();
            card.attachedTools.Clear();
            card.attachedPokemon.Clear();
            card.previousPos = pos;
            evolution.attachedPokemon.Add(card);
            foreach (var attached in evolution.AllAttachedCards())
            {
                attached.currentParentEntityID = evolution.entityID;
            }
            board.Place(evolution, pos);
            operation.Record(new ActionModification(operation, $"{card.cardName} evolves into {evolution.cardName}", new[] { evolution }));
        }

        private static void SetMeta(MatchOperation operation, MatchEntity entity, MetaDataKey key, object value)
        {
            entity.SetMetaData(key, value);
            operation.Record(new SetMetaDataModification(operation, entity, key, value));
        }

        private static void StartTurn(MatchOperation operation, bool isPlayer1)
        {
            var board = operation.workingBoard;
            var player = Player(board, isPlayer1);
            SetMeta(operation, player, MetaDataKey.TurnNumber, player.GetMetaData<int>(MetaDataKey.TurnNumber) + 1);
            player.energyAttachedThisTurn = 0;
            if (isPlayer1)
            {
                SetMeta(operation, board.boardEntity, MetaDataKey.round, board.boardEntity.GetMetaData<int>(MetaDataKey.round) + 1);
            }
            SetMeta(operation, board.boardEntity, MetaDataKey.isPlayer1Turn, isPlayer1 ? 1 : 2);
            SetMeta(operation, board.boardEntity, MetaDataKey.ActivePlayerID, isPlayer1 ? 1 : 2);
            SetMeta(operation, board.boardEntity, MetaDataKey.GamePhase, (int)MatchGamePhase.DrawStep);
            var deck = Zone(board, BoardPos.p1Deck, isPlayer1);
            if (deck.Count > 0)
            {
                Move(operation, deck[0], Pos(BoardPos.p1Hand, isPlayer1));
            }
        }

        // The start of the match: shuffles, then deals each player an opening hand holding a Basic Pokemon; player 1 will
        // go first. The client counts the decks after the deal, so the dealt cards come from no position it tracks.
        internal static void Deal(MatchOperation operation)
        {
            var board = operation.workingBoard;
            var random = new SystemRandomNumberGenerator(Guid.NewGuid().GetHashCode());
            var handSize = GameDataCache.GetRuleValue("HandSize", 7);
            foreach (var isPlayer1 in new[] { true, false })
            {
                var deck = Zone(board, BoardPos.p1Deck, isPlayer1);
                var hand = Zone(board, BoardPos.p1Hand, isPlayer1);
                if (!deck.Exists(IsBasicPokemon))
                {
                    GameOver(operation, isPlayer1 ? 2 : 1, $"{Player(board, isPlayer1).userName}'s deck holds no Basic Pokemon");
                    return;
                }
                do
                {
                    deck.AddRange(hand);
                    hand.Clear();
                    MatchUtils.ShuffleList(deck, random, "deal");
                    hand.AddRange(deck.Take(handSize));
                    deck.RemoveRange(0, hand.Count);
                }
                while (!hand.Exists(IsBasicPokemon));
                deck.ForEach(card => card.currentPos = Pos(BoardPos.p1Deck, isPlayer1));
                hand.ForEach(card => card.currentPos = Pos(BoardPos.p1Hand, isPlayer1));
            }
            board.boardEntity.SetMetaData(MetaDataKey.isPlayer1Turn, 0);
            board.boardEntity.SetMetaData(MetaDataKey.ActivePlayerID, 1);
            board.boardEntity.SetMetaData(MetaDataKey.round, 0);
            board.boardEntity.SetMetaData(MetaDataKey.GamePhase, (int)MatchGamePhase.Setup);
            board.player1.SetMetaData(MetaDataKey.PlayerNumber, 1);
            board.player2.SetMetaData(MetaDataKey.PlayerNumber, 2);
            board.player1.SetMetaData(MetaDataKey.TurnNumber, 0);
            board.player2.SetMetaData(MetaDataKey.TurnNumber, 0);
            var dealt = new MatchEntity[] { board.boardEntity, board.player1, board.player2 }.Concat(board.p1Hand).Concat(board.p2Hand);
            operation.Record(new ActionModification(operation, "Opening hands dealt", dealt));
        }

        // During set-up: asks each player in turn for an active Basic, then sets the prizes and starts player 1's turn.
        internal static void ContinueSetup(MatchOperation operation)
        {
            var board = operation.workingBoard;
            if (board.isGameOver || operation.pendingSelection != null || !InSetup(board))
            {
                return;
            }
            if (board.p1Active == null || board.p2Active == null)
            {
                AskForActive(operation, board.p1Active == null);
                return;
            }
            foreach (var isPlayer1 in new[] { true, false })
            {
                var deck = Zone(board, BoardPos.p1Deck, isPlayer1);
                for (var i = 0; i < operation.prizeCount && deck.Count > 0; i++)
                {
                    Move(operation, deck[0], Pos(BoardPos.p1Prize, isPlayer1));
                }
            }
            StartTurn(operation, true);
        }

        private static void AskForActive(MatchOperation operation, bool isPlayer1)
        {
            var board = operation.workingBoard;
            var player = Player(board, isPlayer1);
            operation.currentAction = new MatchAction { actionGuid = ChooseActive, actionName = "Choose your active Pokemon", actionType = ActionType.PlayFromHand };
            var selection = new EntitySelection
            {
                locParams = new List<Tuple<string, string>> { Tuple.Create("action_name", operation.currentAction.actionName) },
                variableSelectionSettings = new VariableSelectionSettings { selectionMethod = ChooseActive, selectionPlayer = isPlayer1 ? 1 : 2 },
            };
            selection.selectionGroups.Add(new EntitySelectionGroup
            {
                validOptions = Zone(board, BoardPos.p1Hand, isPlayer1).Where(IsBasicPokemon).Select(card => new EntitySelectionOption { cardAddress = card.entityID }).ToList(),
            });
            operation.pendingSelection = new PlayerSelection
            {
                operationID = operation.operationID,
                originActionRefID = ChooseActive,
                originCardEntityID = player.entityID,
                variableSelection = selection,
            };
        }

        internal static void ApplySelection(MatchOperation operation, PlayerSelection answer)
        {
            var board = operation.workingBoard;
            var chosen = board.GetEntityByID(answer.variableSelection.Selected()[0]) as CardEntity;
            Move(operation, chosen, Pos(BoardPos.p1Active, chosen.isPlayer1));
        }
    }
}
