/*
 * Acts as a second registered player on the same server the Player under test uses, by switching
 * GS.PlayerId to its own id around each request and restoring it afterwards. The constructor
 * registers an account and keeps the returned id. Later calls send actions under that id, and
 * Messages polls for pushed messages, keeping those of other types for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GameSparks.Api.Requests;
using GameSparks.Core;
using UnityEngine;

/// <summary>Another player's device, talking to the server stand-in under its own session.</summary>
public class OtherDevice
{
    public readonly string Id;

    public OtherDevice(string email, string name)
    {
        Id = (string)Send("Register", ("email", email), ("password", "p"), ("displayName", name))["playerId"];
    }

    public JsonObject Send(string action, params (string key, JsonNode value)[] args)
    {
        // The caller's session id is restored after the request, so the Player's own session is
        // untouched; data is read straight after Send, so the callback must already have run by
        // then.
        var mine = GS.PlayerId;
        GS.PlayerId = Id;
        var request = new GSRequest(action);
        foreach (var (key, value) in args) request.Set(key, value);
        JsonObject data = null;
        // An error response throws InvalidOperationException carrying the server's error text
        // instead of yielding data.
        request.Send(response => data = response.HasErrors ? throw new InvalidOperationException(response.Error) : response.Data);
        GS.PlayerId = mine;
        return data;
    }

    /// <summary>
    /// Polled messages whose type has not been asked for yet wait here for a later Messages call.
    /// </summary>
    readonly List<JsonNode> inbox = new List<JsonNode>();

    /// <summary>The messages of one type received so far, taken from the inbox.</summary>
    public List<JsonObject> Messages(string type)
    {
        // DeepClone copies each message so the inbox holds nodes independent of the poll response.
        inbox.AddRange(Send("Poll")["messages"].AsArray().Select(m => m.DeepClone()));
        var taken = inbox.Where(m => (string)m["type"] == type).ToList();
        // Taken messages are removed, so each one is returned only once; List.Contains matches
        // these nodes by reference.
        inbox.RemoveAll(taken.Contains);
        return taken.Select(m => m["data"].AsObject()).ToList();
    }

    /// <summary>
    /// Creates a challenge with fixed board options and returns the new challenge id.
    /// </summary>
    public string Challenge(string opponentId, int maxScore = 50, int bid = 5) => (string)Send("CreateChallenge", ("opponentId", opponentId),
        ("maxDouble", 6), ("maxScore", maxScore), ("gameMode", 0), ("scoreMode", 1), ("bid", bid), ("quick", false))["challengeId"];

    public void TakeTurn(string challengeId, SerializableGameData data) =>
        Send("TakeTurn", ("challengeId", challengeId), ("data", JsonNode.Parse(JsonUtility.ToJson(data))));
}
