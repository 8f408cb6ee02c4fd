/*
 * Keeps a single manager alive across scene loads that deals with the game server about challenges
 * between two players. It lists and answers invitations, creates challenges with the options in
 * GameGlobal, sends turns and results, and runs quick matchmaking. Server messages come through
 * GS.MessageReceived into OnMessage, which updates the current challenge and passes the news to
 * callbacks registered by a scene; callbacks whose owning object was destroyed are skipped.
 * Accepting or resuming a challenge copies its options into GameGlobal before GameScene loads. A
 * quick match takes two steps: MatchFound marks which side creates the challenge, and the other
 * side accepts the resulting ChallengeIssued without asking the player.
 */
using System;
using System.Text.Json.Nodes;
using GameSparks.Api.Requests;
using GameSparks.Api.Responses;
using GameSparks.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum ChallengeStatus { QUICKCREATED, CREATED, ISSUED, ISSUED_WITH_TURN, TURNTAKEN, EXPIRED, COMPLETE, ERROR }

// lives across both scenes: the challenges between two players, their turns and the quick match
public class ChallengeManager : MonoBehaviour
{
    public static ChallengeManager instance;

    public GameObject notificationCircle;
    public GameObject challengesPanel;

    public string CurrentChallengeId;
    public ChallengeStatus CurrentStatus;
    public User CurrentOpponent;
    public SerializableGameData gameData;
    /// <summary>
    /// Set when a quick challenge is ready, either created or accepted; quickChallengeCancel is set
    /// when creating it failed. This class only ever sets these flags to true.
    /// </summary>
    public bool quickChallengeCreated;
    public bool quickChallengeCancel;

    private Action<string, string> challengeStarted;
    private Action<string, SerializableGameData> turnTaken;
    private Action<string, SerializableGameData> complete;
    private Action<string> decline;
    private Action rollbackTurn;
    private Action<string, User> playStart;
    private Action<string, string> matchFound;
    private Action matchNotFound;
    /// <summary>
    /// Set from the latest MatchFound and read by CreateQuickChallenge to decide whether this side
    /// creates the challenge.
    /// </summary>
    private bool quickMatchCreator;
    /// <summary>
    /// Set only on the side that does not create the challenge; the quick ChallengeIssued from this
    /// opponent is then accepted automatically.
    /// </summary>
    private string quickOpponentId;

    private void Awake()
    {
        // the scene is loaded again: the manager kept from the first load stays the only one
        if (instance != null)
        {
            // Only this component is removed, not its GameObject. Returning here keeps the
            // duplicate from subscribing to messages a second time.
            Destroy(this);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
        GS.MessageReceived += OnMessage;
    }

    /// <summary>
    /// Each Register call replaces the earlier callback of its kind, so each kind has one listener
    /// at a time.
    /// </summary>
    public void RegisterChallengeStarted(Action<string, string> callback) { challengeStarted = callback; }
    public void RegisterTurnTaken(Action<string, SerializableGameData> callback) { turnTaken = callback; }
    public void RegisterComplete(Action<string, SerializableGameData> callback) { complete = callback; }
    public void RegisterDecline(Action<string> callback) { decline = callback; }
    public void RegisterRollbackTurn(Action callback) { rollbackTurn = callback; }
    public void RegisterPlayStart(Action<string, User> callback) { playStart = callback; }

    public void RegisterMatch(Action<string, string> found, Action notFound)
    {
        matchFound = found;
        matchNotFound = notFound;
    }

    // a callback of a scene that has been unloaded is not called
    private static bool Live(Delegate callback)
    {
        // Target is the object the callback's method runs on. A destroyed Unity object compares
        // equal to null through Unity's overloaded ==, which marks the callback as dead. A
        // callback whose target is not a Unity object always counts as live.
        return callback != null && !(callback.Target is UnityEngine.Object target && target == null);
    }

    public void ShowNotification()
    {
        new GSRequest("ListChallenges").Send(response =>
        {
            if (notificationCircle != null)
                notificationCircle.SetActive(!response.HasErrors && response.Data["challenges"].AsArray().Count > 0);
        });
    }

    // lists the invitations (accept or reject) and the matches waiting for my turn
    public void OpenChallenges()
    {
        // The old rows are cleared before asking the server, so nothing stale remains. The Cancel
        // button and the panel still appear when the request fails.
        UIRow.Clear(challengesPanel);
        new GSRequest("ListChallenges").Send(response =>
        {
            if (!response.HasErrors)
            {
                foreach (var node in response.Data["challenges"].AsArray())
                {
                    var challenge = node.AsObject();
                    var name = (string)challenge["opponentName"];
                    // "ISSUED" rows are invitations to accept or reject; every other status is
                    // shown as a game waiting for this player's turn.
                    if ((string)challenge["status"] == "ISSUED")
                    {
                        // The score mode picks the description. It is formatted with maxDouble and
                        // maxScore and followed by "¢ " and the bid.
                        var desc = (int)challenge["scoreMode"] == (int)GameGlobal.ScoreModes.POINT ? "game invite desc points" : "game invite desc rounds";
                        // Rows and buttons are named after the opponent, for example "accept_P"
                        // for an opponent named P.
                        var row = UIRow.Add(challengesPanel.transform, "invite_" + name,
                            string.Format(LanguageManager.Instance.GetString("invite to play"), name) + " " +
                            string.Format(LanguageManager.Instance.GetString(desc), challenge["maxDouble"], challenge["maxScore"]) + "¢ " + challenge["bid"]);
                        UIRow.AddButton(row, "accept_" + name, "Accept", () => Accept(challenge));
                        UIRow.AddButton(row, "reject_" + name, "Reject", () => Reject(challenge));
                    }
                    else
                    {
                        var row = UIRow.Add(challengesPanel.transform, "turn_" + name, LanguageManager.Instance.GetString("turn") + " " + name);
                        UIRow.AddButton(row, "play_" + name, "Play", () => Play(challenge));
                    }
                }
            }
            UIRow.AddButton(challengesPanel, "closeChallenges", "Cancel",
                () => challengesPanel.SetActive(false));
            challengesPanel.SetActive(true);
        });
    }

    private static User Opponent(JsonObject challenge)
    {
        return new User
        {
            UserId = (string)challenge["opponentId"],
            DisplayName = (string)challenge["opponentName"],
            FacebookId = (string)challenge["opponentFacebookId"]
        };
    }

    public void Created(string challengeId, ChallengeStatus status, User opponent)
    {
        CurrentChallengeId = challengeId;
        CurrentStatus = status;
        CurrentOpponent = opponent;
        // Cleared so that a new challenge does not keep the previous challenge's turn data.
        gameData = null;
    }

    private void Accept(JsonObject challenge)
    {
        challengesPanel.SetActive(false);
        // The panel closes before the answer arrives. On an error, only the notification dot is
        // refreshed.
        new GSRequest("AcceptChallenge").Set("challengeId", (string)challenge["challengeId"]).Send(response =>
        {
            if (response.HasErrors)
            {
                ShowNotification();
                return;
            }

            // The options are copied before the scene loads so GameScene reads this challenge's
            // settings. A quick challenge only raises quickChallengeCreated and does not load the
            // scene here.
            UseOptions(challenge);
            Created((string)challenge["challengeId"], ChallengeStatus.ISSUED, Opponent(challenge));
            if ((bool)challenge["quick"])
                quickChallengeCreated = true;
            else
                SceneManager.LoadScene("GameScene");
        });
    }

    // the game plays with the challenge's options
    private static void UseOptions(JsonObject challenge)
    {
        GameGlobal.NumberOfPlayers = 2;
        GameGlobal.MaxDouble = (int)challenge["maxDouble"];
        GameGlobal.MaxScore = (int)challenge["maxScore"];
        // The numbers are cast back to the enums they were sent as by CreateChallenge.
        GameGlobal.ScoreMode = (GameGlobal.ScoreModes)(int)challenge["scoreMode"];
        GameGlobal.GameMode = (GameGlobal.GameModes)(int)challenge["gameMode"];
        GameGlobal.BidAmount = (int)challenge["bid"];
        GameGlobal.GameType = (bool)challenge["quick"] ? GameGlobal.GameTypes.QUICK : GameGlobal.GameTypes.NORMAL;
        GameGlobal.IsLoadGame = false;
    }

    // challenges the opponent with the options in GameGlobal
    public void CreateChallenge(string opponentId, bool quick, Action<GSResponse> callback)
    {
        new GSRequest("CreateChallenge").Set("opponentId", opponentId).Set("maxDouble", GameGlobal.MaxDouble)
            .Set("maxScore", GameGlobal.MaxScore).Set("gameMode", (int)GameGlobal.GameMode).Set("scoreMode", (int)GameGlobal.ScoreMode)
            .Set("bid", GameGlobal.BidAmount).Set("quick", quick).Send(callback);
    }

    private void Reject(JsonObject challenge)
    {
        new GSRequest("DeclineChallenge").Set("challengeId", (string)challenge["challengeId"]).Send(response =>
        {
            // The list is rebuilt whether or not the decline succeeded.
            OpenChallenges();
            ShowNotification();
        });
    }

    private void Play(JsonObject challenge)
    {
        challengesPanel.SetActive(false);
        var id = (string)challenge["challengeId"];
        var opponent = Opponent(challenge);
        // The game state saved by the last turn taken in this challenge.
        gameData = JsonUtility.FromJson<SerializableGameData>(challenge["data"].ToJsonString());
        // When a scene has registered playStart, that callback takes over and options, challenge
        // id and status are left unchanged here. Otherwise the options are applied and GameScene
        // loads as a resumed turn.
        if (Live(playStart))
        {
            playStart(id, opponent);
            return;
        }

        UseOptions(challenge);
        CurrentChallengeId = id;
        CurrentOpponent = opponent;
        CurrentStatus = ChallengeStatus.TURNTAKEN;
        SceneManager.LoadScene("GameScene");
    }

    public void NextTurn(SerializableGameData data, string challengeId)
    {
        new GSRequest("TakeTurn").Set("challengeId", challengeId).Set("data", JsonNode.Parse(JsonUtility.ToJson(data))).Send(response =>
        {
            // Only a failed turn gets a reaction: a live rollbackTurn callback is called to undo
            // the move.
            if (response.HasErrors && Live(rollbackTurn))
                rollbackTurn();
        });
    }

    /// <summary>
    /// Completing and cancelling send the same request; only the winnerId the caller passes
    /// differs.
    /// </summary>
    public void CompleteChallenge(SerializableGameData data, string challengeId, string winnerId)
    {
        EndChallenge(data, challengeId, winnerId);
    }

    public void CancelChallenge(SerializableGameData data, string challengeId, string winnerId)
    {
        EndChallenge(data, challengeId, winnerId);
    }

    // the winner gets the bid from the loser's coins
    private void EndChallenge(SerializableGameData data, string challengeId, string winnerId)
    {
        new GSRequest("EndChallenge").Set("challengeId", challengeId).Set("winnerId", winnerId)
            .Set("data", JsonNode.Parse(JsonUtility.ToJson(data))).Send(response =>
            {
                // The status reflects the server's answer, and the new coin balance is taken only
                // on success.
                CurrentStatus = response.HasErrors ? ChallengeStatus.ERROR : ChallengeStatus.COMPLETE;
                if (!response.HasErrors)
                    CoinManager.Instance.Coins = (int)response.Data["coins"];
            });
    }

    public void WithdrawChallenge(string challengeId)
    {
        new GSRequest("WithdrawChallenge").Set("challengeId", challengeId).Send(response =>
            CurrentStatus = response.HasErrors ? ChallengeStatus.ERROR : ChallengeStatus.COMPLETE);
    }

    public void CreateFindQuickMatch(Action<bool> callback)
    {
        // The callback receives true when the request failed.
        new GSRequest("FindMatch").Send(response => callback(response.HasErrors));
    }

    public void CancelMatch()
    {
        // No callback: the result is not checked.
        new GSRequest("CancelMatch").Send(null);
    }

    // one side of the match creates the challenge, the other accepts it when it is issued
    public void CreateQuickChallenge(string opponentId, string displayName)
    {
        // The side that does not create the challenge only records the opponent and waits for its
        // ChallengeIssued message.
        if (!quickMatchCreator)
        {
            quickOpponentId = opponentId;
            return;
        }

        CreateChallenge(opponentId, true, response =>
        {
            if (response.HasErrors)
            {
                quickChallengeCancel = true;
                return;
            }

            Created((string)response.Data["challengeId"], ChallengeStatus.QUICKCREATED, new User { UserId = opponentId, DisplayName = displayName });
            quickChallengeCreated = true;
        });
    }

    private void OnMessage(GSMessage message)
    {
        // Only the manager kept across scenes handles messages.
        if (instance != this)
            return;

        var id = (string)message.Data["challengeId"];
        switch (message.Type)
        {
            case "ChallengeIssued":
                // A quick challenge from the recorded opponent is accepted at once. Clearing the
                // id keeps a later challenge from the same opponent from being accepted
                // automatically.
                if ((bool)message.Data["quick"] && (string)message.Data["opponentId"] == quickOpponentId)
                {
                    quickOpponentId = null;
                    Accept(message.Data);
                }
                else
                    ShowNotification();
                break;
            case "ChallengeWithdrawn":
                ShowNotification();
                break;
            case "ChallengeStarted":
                if (Live(challengeStarted))
                    challengeStarted(id, (string)message.Data["nextPlayer"]);
                break;
            case "ChallengeTurnTaken":
                var turn = JsonUtility.FromJson<SerializableGameData>(message.Data["data"].ToJsonString());
                // Only the current challenge's data is replaced, but the turnTaken callback hears
                // about every challenge.
                if (id == CurrentChallengeId)
                    gameData = turn;
                if (Live(turnTaken))
                    turnTaken(id, turn);
                ShowNotification();
                break;
            case "ChallengeComplete":
                // The message carries this player's balance after the bid was settled.
                CoinManager.Instance.Coins = (int)message.Data["coins"];
                if (Live(complete))
                    complete(id, JsonUtility.FromJson<SerializableGameData>(message.Data["data"].ToJsonString()));
                break;
            case "ChallengeDeclined":
                if (Live(decline))
                    decline(id);
                break;
            case "MatchFound":
                // Stored before the callback runs, so a CreateQuickChallenge called from it
                // already knows which side this host plays.
                quickMatchCreator = (bool)message.Data["creator"];
                if (Live(matchFound))
                    matchFound((string)message.Data["matchId"], (string)message.Data["opponentId"]);
                break;
            case "MatchNotFound":
                if (Live(matchNotFound))
                    matchNotFound();
                break;
        }
    }
}
