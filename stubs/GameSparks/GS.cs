// Stand-in for the GameSparks game server and its SDK (not to be had here), shaped from our managers' calls.
// Requests go to one JSON store file shared by every host on the machine (setting DOMINOES_SERVER, default in
// the temp folder), locked while a request runs; messages to a player reach the listeners as frames run.
using System;
using System.IO;
using System.Text.Json.Nodes;
using GameSparks.Api.Requests;
using GameSparks.Api.Responses;
using UnityEngine;

namespace GameSparks.Core
{
    public static class GS
    {
        internal static string StorePath => Environment.GetEnvironmentVariable("DOMINOES_SERVER") is { Length: > 0 } path
            ? path : Path.Combine(Path.GetTempPath(), "dominoes-server.json");

        /// <summary>False when the store file cannot be used: the server cannot be reached.</summary>
        public static bool Available => Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(StorePath)));

        /// <summary>The signed-in player of this host's session, null when signed out; a test may act as another device with it.</summary>
        public static string PlayerId { get; set; }

        /// <summary>Messages sent to the session's player.</summary>
        public static event Action<GSMessage> MessageReceived;

        internal static void Deliver(GSMessage message) => MessageReceived?.Invoke(message);

        /// <summary>Closes the session when the host ends, as a closed connection does: the player's search goes with it.</summary>
        public static void Disconnect()
        {
            if (PlayerId != null) new GSRequest("EndSession").Send(null);
        }
    }

    /// <summary>Put on an object kept across scenes: asks the server for the player's messages every few frames.</summary>
    public class GSPump : MonoBehaviour
    {
        int frame;

        void Update()
        {
            if (GS.PlayerId == null || ++frame % 10 != 0) return;
            new GSRequest("Poll").Send(response =>
            {
                if (response.HasErrors) return;
                foreach (var message in response.Data["messages"].AsArray())
                    GS.Deliver(new GSMessage { Type = (string)message["type"], Data = message["data"].AsObject() });
            });
        }
    }
}

namespace GameSparks.Api.Responses
{
    public class GSResponse
    {
        public bool HasErrors => Error != null;
        public string Error;
        public JsonObject Data = new JsonObject();
    }

    public class GSMessage
    {
        public string Type;
        public JsonObject Data;
    }
}

namespace GameSparks.Api.Requests
{
    public class GSRequest
    {
        readonly string action;
        readonly JsonObject data = new JsonObject();

        public GSRequest(string action) { this.action = action; }

        public GSRequest Set(string key, JsonNode value)
        {
            data[key] = value;
            return this;
        }

        /// <summary>Runs the request on the server; the callback gets the answer, or an error when the server cannot be reached.</summary>
        public void Send(Action<GSResponse> callback)
        {
            GSResponse response;
            try { response = Core.GS.Available ? Core.Server.Handle(action, data) : new GSResponse { Error = "timeout" }; }
            catch (IOException) { response = new GSResponse { Error = "timeout" }; }
            // The callback runs before Send returns, unlike the GameSparks SDK, which answers
            // asynchronously once the server replies.
            callback?.Invoke(response);
        }
    }
}
