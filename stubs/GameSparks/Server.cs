// Stand-in for the GameSparks server (not to be had here): accounts, coins, friends, challenges with their
// turns and winner, and quick matchmaking, kept in one JSON file that every host on the machine shares.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using GameSparks.Api.Responses;
using UnityEngine;

namespace GameSparks.Core
{
    internal static class Server
    {
        public const int StartCoins = 20;
        public const float SearchSeconds = 20;

        class Player
        {
            public string id, deviceId, email, password, facebookId, displayName, token;
            public int coins = StartCoins;
            public List<string> friends = new List<string>(), devices = new List<string>();
        }

        class Challenge
        {
            public string id, challenger, challenged, status, nextPlayer, winner;
            public int maxDouble, maxScore, gameMode, scoreMode, bid;
            public bool quick;
            public JsonNode data;
        }

        class Message { public string to, type; public JsonObject data; }
        class Search { public string player; public float since; }

        class Store
        {
            public int next;
            public List<Player> players = new List<Player>();
            public List<Challenge> challenges = new List<Challenge>();
            public List<Message> messages = new List<Message>();
            public List<Search> searches = new List<Search>();
        }

        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>Runs one request with the store file locked against every other host.</summary>
        public static GSResponse Handle(string action, JsonObject data)
        {
            // GameSparks was reached over a network connection. This stub instead opens one shared
            // file exclusively, retrying every 5 ms up to 400 times (about two seconds). After
            // that the IOException reaches GSRequest.Send, which answers "timeout".
            for (var attempt = 0; ; attempt++)
            {
                FileStream file;
                try { file = new FileStream(GS.StorePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 400) { Thread.Sleep(5); continue; }
                using (file)
                {
                    var text = new StreamReader(file).ReadToEnd();
                    var store = text.Length == 0 ? new Store() : JsonSerializer.Deserialize<Store>(text, options);
                    var response = Run(store, action, data);
                    file.SetLength(0);
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(store, options);
                    file.Write(bytes, 0, bytes.Length);
                    return response;
                }
            }
        }

        static GSResponse Fail(string error) => new GSResponse { Error = error };

        static GSResponse Ok(JsonObject data = null) => new GSResponse { Data = data ?? new JsonObject() };

        static GSResponse Run(Store store, string action, JsonObject data)
        {
            string Arg(string key) => (string)data[key];
            var me = store.players.FirstOrDefault(p => p.id == GS.PlayerId);
            if (me == null && !action.EndsWith("Login") && action != "Register") return Fail("not signed in");
            switch (action)
            {
                case "GuestLogin":
                    return SignIn(store, store.players.FirstOrDefault(p => p.deviceId == Arg("deviceId")) ?? New(store, p => p.deviceId = Arg("deviceId")), Arg("displayName"));
                case "EmailLogin":
                    var account = store.players.FirstOrDefault(p => p.email == Arg("email"));
                    return account == null || account.password != Arg("password") && account.token != Arg("password") ? Fail("unrecognised") : SignIn(store, account, null);
                case "Register":
                    if (string.IsNullOrEmpty(Arg("email")) || store.players.Any(p => p.email == Arg("email"))) return Fail("taken");
                    return SignIn(store, New(store, p => { p.email = Arg("email"); p.password = Arg("password"); }), Arg("displayName"));
                case "FacebookLogin":
                    var token = Arg("accessToken") ?? "";
                    if (!token.StartsWith("fb:")) return Fail("invalid token");
                    var user = token.Substring(3);
                    return SignIn(store, store.players.FirstOrDefault(p => p.facebookId == user) ?? New(store, p => p.facebookId = user), user);
                case "EndSession":
                    store.searches.RemoveAll(s => s.player == me.id);
                    GS.PlayerId = null;
                    return Ok();
                case "RegisterDevice":
                    if (!me.devices.Contains(Arg("deviceId"))) me.devices.Add(Arg("deviceId"));
                    return Ok();
                case "Credit":
                    me.coins += (int)data["amount"];
                    return Ok(new JsonObject { ["coins"] = me.coins });
                case "FindPlayer":
                    var found = store.players.FirstOrDefault(p => p.email != null && p.email == Arg("email"));
                    return Ok(found == null ? null : new JsonObject { ["playerId"] = found.id, ["displayName"] = found.displayName });
                case "AddFriend":
                    var friend = store.players.FirstOrDefault(p => p.id == Arg("playerId"));
                    if (friend == null || friend == me) return Fail("unknown player");
                    if (!me.friends.Contains(friend.id)) { me.friends.Add(friend.id); friend.friends.Add(me.id); }
                    return Ok();
                case "ListFriends":
                    return Ok(new JsonObject { ["friends"] = new JsonArray(me.friends.Select(id => store.players.First(p => p.id == id))
                        .Select(p => (JsonNode)new JsonObject { ["playerId"] = p.id, ["displayName"] = p.displayName, ["facebookId"] = p.facebookId }).ToArray()) });
                case "CreateChallenge":
                    return CreateChallenge(store, me, data);
                case "ListChallenges":
                    return Ok(new JsonObject { ["challenges"] = new JsonArray(store.challenges
                        .Where(c => c.status == "ISSUED" && c.challenged == me.id || c.status == "RUNNING" && c.nextPlayer == me.id && c.data != null)
                        .Select(c => (JsonNode)Describe(store, c, me)).ToArray()) });
            }
            var challenge = store.challenges.FirstOrDefault(c => c.id == Arg("challengeId"));
            if (action.EndsWith("Challenge") || action == "TakeTurn")
            {
                if (challenge == null || challenge.challenger != me.id && challenge.challenged != me.id) return Fail("unknown challenge");
                var other = challenge.challenger == me.id ? challenge.challenged : challenge.challenger;
                switch (action)
                {
                    case "AcceptChallenge":
                        if (challenge.status != "ISSUED" || challenge.challenged != me.id) return Fail("not issued");
                        challenge.status = "RUNNING";
                        challenge.nextPlayer = challenge.challenger;
                        Send(store, other, "ChallengeStarted", new JsonObject { ["challengeId"] = challenge.id, ["nextPlayer"] = challenge.nextPlayer });
                        return Ok(Describe(store, challenge, me));
                    case "DeclineChallenge":
                    case "WithdrawChallenge":
                        if (challenge.status != "ISSUED") return Fail("not issued");
                        challenge.status = action == "DeclineChallenge" ? "DECLINED" : "WITHDRAWN";
                        Send(store, other, action == "DeclineChallenge" ? "ChallengeDeclined" : "ChallengeWithdrawn", new JsonObject { ["challengeId"] = challenge.id });
                        return Ok();
                    case "TakeTurn":
                        if (challenge.status != "RUNNING") return Fail("not running");
                        challenge.data = data["data"]?.DeepClone();
                        challenge.nextPlayer = other;
                        Send(store, other, "ChallengeTurnTaken", new JsonObject { ["challengeId"] = challenge.id, ["data"] = data["data"]?.DeepClone() });
                        return Ok();
                    case "EndChallenge":
                        if (challenge.status == "RUNNING")
                        {
                            challenge.winner = Arg("winnerId");
                            var winner = store.players.First(p => p.id == challenge.winner);
                            var loser = store.players.First(p => p.id == (winner.id == me.id ? other : me.id));
                            var bid = Math.Min(challenge.bid, loser.coins);
                            loser.coins -= bid;
                            winner.coins += bid;
                            Send(store, other, "ChallengeComplete", new JsonObject { ["challengeId"] = challenge.id, ["data"] = data["data"]?.DeepClone(),
                                ["coins"] = store.players.First(p => p.id == other).coins });
                        }
                        challenge.status = "COMPLETE";
                        return Ok(new JsonObject { ["coins"] = me.coins });
                }
            }
            switch (action)
            {
                case "FindMatch":
                    store.searches.RemoveAll(s => s.player == me.id);
                    var waiting = store.searches.FirstOrDefault();
                    if (waiting == null)
                    {
                        store.searches.Add(new Search { player = me.id, since = Runtime.time });
                        return Ok();
                    }
                    store.searches.Remove(waiting);
                    var match = "M" + ++store.next;
                    var first = store.players.First(p => p.id == waiting.player);
                    Send(store, first.id, "MatchFound", new JsonObject { ["matchId"] = match, ["opponentId"] = me.id, ["opponentName"] = me.displayName, ["creator"] = true });
                    Send(store, me.id, "MatchFound", new JsonObject { ["matchId"] = match, ["opponentId"] = first.id, ["opponentName"] = first.displayName, ["creator"] = false });
                    return Ok();
                case "CancelMatch":
                    store.searches.RemoveAll(s => s.player == me.id);
                    return Ok();
                // Messages wait in the store until this host polls for them, while GameSparks
                // pushed messages to the SDK over its open connection. An expired quick-match
                // search is also noticed only here.
                case "Poll":
                    if (store.searches.RemoveAll(s => s.player == me.id && Runtime.time - s.since > SearchSeconds) > 0)
                        Send(store, me.id, "MatchNotFound", new JsonObject());
                    var mine = store.messages.Where(m => m.to == me.id).ToList();
                    store.messages.RemoveAll(m => m.to == me.id);
                    return Ok(new JsonObject { ["messages"] = new JsonArray(mine.Select(m => (JsonNode)new JsonObject { ["type"] = m.type, ["data"] = m.data }).ToArray()) });
            }
            return Fail("unknown request " + action);
        }

        static Player New(Store store, Action<Player> fill)
        {
            var player = new Player { id = "P" + ++store.next };
            fill(player);
            store.players.Add(player);
            return player;
        }

        static GSResponse SignIn(Store store, Player player, string displayName)
        {
            if (!string.IsNullOrEmpty(displayName)) player.displayName = displayName;
            GS.PlayerId = player.id;
            player.token ??= Guid.NewGuid().ToString("N");
            return Ok(new JsonObject { ["playerId"] = player.id, ["authToken"] = player.token, ["displayName"] = player.displayName, ["coins"] = player.coins, ["facebookId"] = player.facebookId });
        }

        static GSResponse CreateChallenge(Store store, Player me, JsonObject data)
        {
            var opponent = store.players.FirstOrDefault(p => p.id == (string)data["opponentId"]);
            var bid = (int)data["bid"];
            if (opponent == null) return Fail("unknown player");
            if (me.coins < bid) return Fail("insufficient coins");
            if (opponent.coins < bid) return Fail("has no coins");
            var challenge = new Challenge
            {
                id = "C" + ++store.next, challenger = me.id, challenged = opponent.id, status = "ISSUED", bid = bid,
                maxDouble = (int)data["maxDouble"], maxScore = (int)data["maxScore"], gameMode = (int)data["gameMode"],
                scoreMode = (int)data["scoreMode"], quick = (bool)data["quick"]
            };
            store.challenges.Add(challenge);
            Send(store, opponent.id, "ChallengeIssued", Describe(store, challenge, opponent));
            return Ok(new JsonObject { ["challengeId"] = challenge.id });
        }

        /// <summary>A challenge as the given player sees it.</summary>
        static JsonObject Describe(Store store, Challenge c, Player viewer)
        {
            var opponent = store.players.First(p => p.id == (c.challenger == viewer.id ? c.challenged : c.challenger));
            return new JsonObject
            {
                ["challengeId"] = c.id, ["status"] = c.status, ["opponentId"] = opponent.id, ["opponentName"] = opponent.displayName,
                ["opponentFacebookId"] = opponent.facebookId, ["maxDouble"] = c.maxDouble, ["maxScore"] = c.maxScore, ["gameMode"] = c.gameMode,
                ["scoreMode"] = c.scoreMode, ["bid"] = c.bid, ["quick"] = c.quick, ["data"] = c.data?.DeepClone()
            };
        }

        static void Send(Store store, string to, string type, JsonObject data) =>
            store.messages.Add(new Message { to = to, type = type, data = data });
    }
}
