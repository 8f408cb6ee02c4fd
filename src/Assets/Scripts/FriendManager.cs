/*
 * Loads the friend list from the server, rebuilds one row per friend with a Challenge button, and
 * finds and adds players by email. Results reach other code through public flags that it polls.
 * GetFriends resets them and its callback sets isFriendsReady last; a challenge sets
 * ChallengeCreated, or InviteCancelled together with CancelReason.
 */
using System;
using System.Collections.Generic;
using GameSparks.Api.Requests;
using UnityEngine;

public class FriendManager : MonoBehaviour
{
    public static FriendManager instance;

    public GameObject friendsList;

    public bool isFriendsReady;
    public bool errorLoading;
    public List<User> friends = new List<User>();
    public bool ChallengeCreated;
    public bool InviteCancelled;
    public string CancelReason = string.Empty;

    private void Awake()
    {
        instance = this;
    }

    public void GetFriends()
    {
        // Clearing these first means a poller never sees a result left over from an earlier call.
        isFriendsReady = false;
        ChallengeCreated = false;
        InviteCancelled = false;
        new GSRequest("ListFriends").Send(response =>
        {
            errorLoading = response.HasErrors;
            // Old entries and rows are removed even when the request fails, leaving an empty list
            // with errorLoading set.
            friends.Clear();
            UIRow.Clear(friendsList);
            if (!errorLoading)
            {
                foreach (var node in response.Data["friends"].AsArray())
                {
                    var friend = new User
                    {
                        UserId = (string)node["playerId"],
                        DisplayName = (string)node["displayName"],
                        FacebookId = (string)node["facebookId"]
                    };
                    friends.Add(friend);
                    // Rows and buttons are named after the display name, so two friends with the
                    // same name give objects with the same name.
                    var row = UIRow.Add(friendsList.transform, "friend_" + friend.DisplayName, friend.DisplayName);
                    // Each pass of the foreach has its own friend variable, so each button
                    // challenges the friend of its own row.
                    UIRow.AddButton(row, "challenge_" + friend.DisplayName, "Challenge", () => Challenge(friend));
                }
            }
            isFriendsReady = true;
        });
    }

    // challenges the friend with the options chosen in the menu
    private void Challenge(User friend)
    {
        ChallengeManager.instance.CreateChallenge(friend.UserId, false, response =>
        {
            if (response.HasErrors)
            {
                // The server's has no coins error becomes a sentence naming the friend; any other
                // error text is passed on unchanged.
                CancelReason = response.Error == "has no coins"
                    ? friend.DisplayName + " " + LanguageManager.Instance.GetString("has no coins")
                    : response.Error;
                InviteCancelled = true;
                return;
            }

            GameGlobal.GameType = GameGlobal.GameTypes.NORMAL;
            ChallengeManager.instance.Created((string)response.Data["challengeId"], ChallengeStatus.CREATED, friend);
            ChallengeCreated = true;
        });
    }

    public void FindFriend(string email, Action<string, string> callback)
    {
        new GSRequest("FindPlayer").Set("email", email).Send(response =>
        {
            // A response with no playerId counts as not found, and both callback arguments are
            // null.
            if (response.HasErrors || response.Data["playerId"] == null)
                callback(null, null);
            else
                callback((string)response.Data["playerId"], (string)response.Data["displayName"]);
        });
    }

    public void AddFriend(string playerId, Action<bool> callback)
    {
        new GSRequest("AddFriend").Set("playerId", playerId).Send(response => callback(!response.HasErrors));
    }
}
