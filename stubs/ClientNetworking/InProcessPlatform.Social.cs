// Stand-in for the platform server behind the client library (ClientNetworking): connections, friends, matchmaking and game messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ClientNetworking.Models;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.GameServer;
using ClientNetworking.Models.Matchmaking;

namespace ClientNetworking
{
    public static partial class InProcessPlatform
    {
        private sealed class QueuedClient
        {
            public InProcessClient client;
            public long txid;
        }

        private sealed class DirectMatchProposal
        {
            public InProcessClient proposer;
            public string targetAccountId;
        }

        private sealed class Game
        {
            public string ticket;
            public string gameId;
            public string[] accountIds;
        }

        // Pushes a message to clients over their connection, on the thread pool, with the handler each has when it arrives.
        private static void Push<T>(IEnumerable<InProcessClient> clients, Func<InProcessClient, MessageHandler<T>> handler, T message)
        {
            foreach (InProcessClient client in clients.ToList())
            {
                Task.Run(() => handler(client)?.Invoke(client, message));
            }
        }

        private static SignedAccountId Signed(Account account)
        {
            return new SignedAccountId { accountId = account.id };
        }

        // Connections: friends hear when an account comes online or goes offline.

        internal static void Connect(InProcessClient client)
        {
            lock (Sync)
            {
                Account account = GetAccount(client.AccountId);
                account.clients.Add(client);
                if (account.clients.Count == 1)
                {
                    PushOnlineStatus(account);
                }
            }
        }

        internal static void Disconnect(InProcessClient client)
        {
            lock (Sync)
            {
                state.matchmakingQueue.RemoveAll(q => q.client == client);
                foreach (string mmToken in state.proposals.Where(p => p.Value.proposer == client).Select(p => p.Key).ToList())
                {
                    state.proposals.Remove(mmToken);
                }
                if (client.AccountId != null && state.accounts.TryGetValue(client.AccountId, out Account account)
                    && account.clients.Remove(client) && !account.Online)
                {
                    PushOnlineStatus(account);
                }
            }
        }

        private static void PushOnlineStatus(Account account)
        {
            foreach (string friendId in account.friends)
            {
                Push(state.accounts[friendId].clients, c => c.OnFriendOnlineStatus, OnlineStatus(account));
            }
        }

        private static FriendOnlineStatusNotification OnlineStatus(Account account)
        {
            return new FriendOnlineStatusNotification { ptcsAccountId = account.id, accountId = account.id, online = account.Online };
        }

        // Friends

        internal static FriendOperationResponse SendFriendRequest(string accountId, string targetAccountId)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                Account target = FindAccount(targetAccountId);
                if (target.blocked.Contains(account.id))
                {
                    throw new PlatformException(HttpStatusCode.Forbidden, $"'{target.id}' blocked '{account.id}'");
                }
                if (account.friends.Contains(target.id))
                {
                    throw new PlatformException(HttpStatusCode.Conflict, $"'{target.id}' is already a friend");
                }
                account.outgoingRequests.Add(target.id);
                target.incomingRequests.Add(account.id);
                Push(target.clients, c => c.OnFriendRequestReceived,
                    new FriendRequestReceivedNotification { ptcsAccountId = account.id, screenName = account.screenName, signedAccountId = Signed(account) });
                return new FriendOperationResponse { message = "friend request sent" };
            }
        }

        // Accepting makes the two accounts friends; the requester hears the answer either way.
        internal static FriendOperationResponse AnswerFriendRequest(string accountId, string requesterId, bool accept)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                if (!account.incomingRequests.Remove(requesterId))
                {
                    return new FriendOperationResponse { message = "friend request already handled" };
                }
                Account requester = FindAccount(requesterId);
                requester.outgoingRequests.Remove(account.id);
                if (!accept)
                {
                    Push(requester.clients, c => c.OnFriendRequestRejected, new FriendRequestRejectedNotification { ptcsAccountId = account.id });
                    return new FriendOperationResponse { message = "friend request rejected" };
                }
                account.friends.Add(requester.id);
                requester.friends.Add(account.id);
                Push(requester.clients, c => c.OnFriendRequestAccepted,
                    new FriendRequestAcceptedNotification { ptcsAccountId = account.id, screenName = account.screenName, signedAccountId = Signed(account) });
                return new FriendOperationResponse { message = "friend request accepted" };
            }
        }

        // Drops the account's request, if any, and refuses its requests from now on.
        internal static FriendOperationResponse BlockFriendRequest(string accountId, string blockedId)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                Account blocked = FindAccount(blockedId);
                account.incomingRequests.Remove(blocked.id);
                blocked.outgoingRequests.Remove(account.id);
                account.blocked.Add(blocked.id);
                return new FriendOperationResponse { message = "user blocked" };
            }
        }

        internal static UnblockUserResponse Unblock(string accountId, string blockedId)
        {
            lock (Sync)
            {
                if (!GetAccount(accountId).blocked.Remove(blockedId))
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"'{blockedId}' is not blocked");
                }
                return new UnblockUserResponse();
            }
        }

        internal static RemoveFriendResponse RemoveFriend(string accountId, string friendId)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                if (!account.friends.Remove(friendId))
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"'{friendId}' is not a friend");
                }
                Account friend = FindAccount(friendId);
                friend.friends.Remove(account.id);
                Push(friend.clients, c => c.OnFriendRemoved, new FriendRemovedNotification { ptcsAccountId = account.id });
                return new RemoveFriendResponse();
            }
        }

        internal static GetAllFriendRequestsResponse GetFriendRequests(string accountId, List<string> profileKeys)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                return new GetAllFriendRequestsResponse
                {
                    incomingFriendRequests = account.incomingRequests.Select(id => RequestInfo(state.accounts[id], profileKeys)).ToList(),
                    outgoingFriendRequests = account.outgoingRequests.Select(id => RequestInfo(state.accounts[id], profileKeys)).ToList()
                };
            }
        }

        private static FriendRequestInfo RequestInfo(Account other, List<string> profileKeys)
        {
            return new FriendRequestInfo { friendAccountId = other.id, friendScreenName = other.screenName, friendProfileData = ProfileValues(other, profileKeys) };
        }

        internal static GetAllBlockedResponse GetBlocked(string accountId)
        {
            lock (Sync)
            {
                return new GetAllBlockedResponse
                {
                    blockedInfos = GetAccount(accountId).blocked.Select(id => new BlockedInfo { blockedAccountId = id, blockedScreenName = state.accounts[id].screenName }).ToList()
                };
            }
        }

        internal static void SendFriends(InProcessClient client, List<string> profileKeys)
        {
            lock (Sync)
            {
                var friends = new GetAllFriendsResponse
                {
                    friendInfos = GetAccount(client.AccountId).friends.Select(id => state.accounts[id]).Select(f => new FriendInfo
                    {
                        friendAccountId = f.id,
                        friendScreenName = f.screenName,
                        isOnline = f.Online,
                        signedAccountId = Signed(f),
                        friendProfileData = ProfileValues(f, profileKeys)
                    }).ToList()
                };
                Push(new[] { client }, c => c.OnGetAllFriendsResponse, friends);
            }
        }

        internal static void SendOnlineStatus(InProcessClient client, string friendId)
        {
            lock (Sync)
            {
                GetAccount(client.AccountId);
                Push(new[] { client }, c => c.OnFriendOnlineStatus, OnlineStatus(FindAccount(friendId)));
            }
        }

        // Matchmaking: the first two queued accounts are paired; each hears of the game under its own transaction id.

        internal static void BeginMatchmaking(InProcessClient client, long txid)
        {
            lock (Sync)
            {
                GetAccount(client.AccountId);
                QueuedClient opponent = state.matchmakingQueue.FirstOrDefault(q => q.client.AccountId != client.AccountId);
                if (opponent == null)
                {
                    state.matchmakingQueue.Add(new QueuedClient { client = client, txid = txid });
                    return;
                }
                state.matchmakingQueue.Remove(opponent);
                string ticket = CreateGame(opponent.client.AccountId, client.AccountId);
                Push(new[] { opponent.client }, c => c.OnJoinGame, new JoinGame { ticket = ticket, txid = opponent.txid });
                Push(new[] { client }, c => c.OnJoinGame, new JoinGame { ticket = ticket, txid = txid });
            }
        }

        internal static void CancelMatchmaking(InProcessClient client, long txid)
        {
            lock (Sync)
            {
                if (state.matchmakingQueue.RemoveAll(q => q.client == client && q.txid == txid) > 0)
                {
                    Push(new[] { client }, c => c.OnMatchmakingCancelled, new MatchmakingCancelled { txid = txid });
                }
            }
        }

        // Seeding member: the server turns down the account's queued search (the stand-in never denies one by itself).
        public static void DenyMatchmaking(string accountId, int errorCode, string message)
        {
            lock (Sync)
            {
                foreach (QueuedClient queued in state.matchmakingQueue.Where(q => q.client.AccountId == accountId).ToList())
                {
                    state.matchmakingQueue.Remove(queued);
                    Push(new[] { queued.client }, c => c.OnMatchmakingDenied, new MatchmakingDenied { errorCode = errorCode, message = message });
                }
            }
        }

        // The proposer's context is shared with the invited account as it is; the stand-in signs nothing.
        internal static void ProposeDirectMatch(InProcessClient client, ProposeDirectMatch proposal)
        {
            lock (Sync)
            {
                Account account = GetAccount(client.AccountId);
                Account target = FindAccount(proposal.targetAccountId.accountId);
                string mmToken = Guid.NewGuid().ToString();
                state.proposals[mmToken] = new DirectMatchProposal { proposer = client, targetAccountId = target.id };
                Push(new[] { client }, c => c.OnSignedMatchContext, new SignedMatchContext { mmToken = mmToken });
                var invitation = new DirectMatchInvitation(account.id, mmToken, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, 0, proposal.context, null);
                Push(target.clients, c => c.OnDirectMatchInvitation, invitation);
            }
        }

        internal static void AcceptDirectMatch(InProcessClient client, AcceptDirectMatch acceptance)
        {
            lock (Sync)
            {
                GetAccount(client.AccountId);
                string mmToken = acceptance.invitation.mmToken;
                if (!state.proposals.TryGetValue(mmToken, out DirectMatchProposal proposal) || proposal.targetAccountId != client.AccountId)
                {
                    throw new PlatformException(HttpStatusCode.NotFound, "the direct match is no longer proposed");
                }
                state.proposals.Remove(mmToken);
                string ticket = CreateGame(proposal.proposer.AccountId, client.AccountId);
                Push(new[] { client }, c => c.OnSignedMatchContext, new SignedMatchContext { mmToken = mmToken });
                Push(new[] { proposal.proposer, client }, c => c.OnJoinGame, new JoinGame { ticket = ticket, mmToken = mmToken });
            }
        }

        internal static void CancelDirectMatch(InProcessClient client, CancelDirectMatch cancellation)
        {
            lock (Sync)
            {
                string mmToken = cancellation.signedMatchContext.mmToken;
                if (!state.proposals.TryGetValue(mmToken, out DirectMatchProposal proposal) || proposal.proposer != client)
                {
                    throw new PlatformException(HttpStatusCode.NotFound, "the direct match is no longer proposed");
                }
                state.proposals.Remove(mmToken);
                Push(state.accounts[proposal.targetAccountId].clients, c => c.OnCancellationToken, new CancellationToken { mmToken = mmToken });
            }
        }

        // Games: the platform relays each participant's game messages to the others.

        private static string CreateGame(params string[] accountIds)
        {
            var game = new Game { ticket = Guid.NewGuid().ToString(), gameId = Guid.NewGuid().ToString(), accountIds = accountIds };
            state.games.Add(game);
            return game.ticket;
        }

        internal static JoinGameResponse JoinGame(string accountId, JoinGameRequest request)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                Game game = state.games.FirstOrDefault(g => g.ticket == request.ticket && g.accountIds.Contains(accountId));
                if (game == null)
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"no game for ticket '{request.ticket}'");
                }
                return new JoinGameResponse { gameId = game.gameId };
            }
        }

        internal static void RelayGameMessage(InProcessClient client, GameMessage message)
        {
            lock (Sync)
            {
                GetAccount(client.AccountId);
                Game game = state.games.FirstOrDefault(g => g.gameId == message.gameId && g.accountIds.Contains(client.AccountId));
                if (game == null)
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"not in game '{message.gameId}'");
                }
                var playerMessage = new PlayerMessage { gameId = game.gameId, message = message.message };
                foreach (string accountId in game.accountIds.Where(a => a != client.AccountId))
                {
                    Push(state.accounts[accountId].clients, c => c.OnPlayerMessage, playerMessage);
                }
            }
        }
    }
}
