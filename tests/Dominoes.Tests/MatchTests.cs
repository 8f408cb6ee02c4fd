/*
 * Checks two-player matches. This device plays one side through the program, and an OtherDevice
 * plays the other side by sending server requests such as AcceptChallenge or EndChallenge and
 * collecting the messages it receives. AlmaChallengesBea yields the challenge id, and Deal has Bea
 * accept and Alma draw. Tile builds laid-out tiles, and OneTileFromWinning hands Bea a turn she
 * can win. Each case then checks the texts, scene, coins and the messages the other side got.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GameSparks.Api.Requests;
using UnityEngine;
using Xunit;

/// <summary>Matches between two players: this device through the program, the other one through the server stand-in.</summary>
public class MatchTests
{
    /// <summary>Alma, on this device, finds Bea, adds her and challenges her with the default options.</summary>
    static (Player, OtherDevice, string) AlmaChallengesBea()
    {
        var player = new Player();
        player.Register("a@x.org", "p", "Alma");
        var bea = new OtherDevice("b@x.org", "Bea");
        player.Run("call OnPlayWithFriendsClick");
        player.Run("call OnPlayClick");
        player.Run("wait 4");
        player.Run("type friendEmailInput b@x.org");
        player.Run("call OnFindFriend");
        player.Run("press addFriendButton");
        player.Run("press challenge_Bea");
        // The id comes from the one ChallengeIssued message Bea received, and Single fails if
        // there is none or more than one.
        return (player, bea, (string)bea.Messages("ChallengeIssued").Single()["challengeId"]);
    }

    /// <summary>Bea accepts and Alma draws her seven tiles.</summary>
    static void Deal(Player player, OtherDevice bea, string id)
    {
        bea.Send("AcceptChallenge", ("challengeId", id));
        // One second of frames lets the acceptance reach this device before Alma draws.
        player.Run("wait 1");
        for (var i = 0; i < 7; i++)
        {
            // Each pass draws the first object in the tiles list, tapping at its x and z, which is
            // its position on the table plane.
            var free = Player.Get<List<GameObject>>("tiles").First();
            player.Run($"tap {free.transform.position.x} {free.transform.position.z}");
        }
    }

    /// <summary>
    /// The placement follows z. At z 0 (the table row) the tile sits at height 3 with x rotation
    /// -90. At negative z (the receiver's hand at -12.4, the boneyard at -9) it sits at height 3.7
    /// turned 180 about y. At positive z (the sender's hand at 12.4) it sits at height 3.7
    /// unturned. For example, Tile("t_2_6", 0, -12.4f) gives position (0, 3.7, -12.4) and rotation
    /// (0, 180, 0).
    /// </summary>
    static SerializableTile Tile(string name, float x, float z) =>
        new SerializableTile { name = name, position = new Vector3(x, z == 0 ? 3 : 3.7f, z), rotation = new Vector3(z < 0 ? 0 : z > 0 ? 0 : -90, z < 0 ? 180 : 0, 0) };

    [Fact]
    public void AFriendIsFoundByEmailAddedAndChallengedAndTheMatchStartsWhenAccepted()
    {
        var player = new Player();
        player.Register("a@x.org", "p", "Alma");
        var bea = new OtherDevice("b@x.org", "Bea");
        player.Run("call OnPlayWithFriendsClick");
        player.Run("call OnPlayClick");
        player.Run("wait 4");
        player.Run("type friendEmailInput nobody@x.org");
        player.Run("call OnFindFriend");
        Assert.Equal("Friend Not found", Player.Text("friendDisplayNameText"));
        player.Run("type friendEmailInput b@x.org");
        player.Run("call OnFindFriend");
        Assert.Equal("Bea", Player.Text("friendDisplayNameText"));
        Assert.Contains("standByText: Friend added", player.Run("press addFriendButton"));
        player.Run("press challenge_Bea");
        Assert.Equal("Waiting for opponent to join the table.", Player.Text("messageText"));
        var invite = bea.Messages("ChallengeIssued").Single();
        Assert.Equal("Alma", (string)invite["opponentName"]);
        bea.Send("AcceptChallenge", ("challengeId", invite["challengeId"].DeepClone()));
        player.Run("wait 1");
        Assert.Equal("Draw 7 tiles.", Player.Text("messageText"));
    }

    [Fact]
    public void TurnsGoBothWaysAndTheHighestDoubleOpens()
    {
        var (player, bea, id) = AlmaChallengesBea();
        Deal(player, bea, id);
        // In Alma's dealing turn, opponentTiles holds the 7 tiles she drew, and the boneyard holds
        // the other 21 of the 28 double-six tiles.
        var dealt = JsonUtility.FromJson<SerializableGameData>(bea.Messages("ChallengeTurnTaken").Single()["data"].ToJsonString());
        Assert.Equal(7, dealt.opponentTiles.Count);
        Assert.Equal(21, dealt.boneyardTiles.Count);
        var reply = new SerializableGameData { status = GameStatus.DRAWING_SENT, maxValue = 6, gameMaxScore = 50 };
        // Bea answers by taking the first 7 boneyard tiles as her hand, spaced 1.1 apart at z
        // 12.4. The other 14 stay in the boneyard, running left from x -40.
        reply.opponentTiles.AddRange(dealt.boneyardTiles.Take(7).Select((t, i) => Tile(t.name, i * 1.1f, 12.4f)));
        reply.boneyardTiles.AddRange(dealt.boneyardTiles.Skip(7).Select((t, i) => Tile(t.name, -40 - i * 1.1f, -9)));
        bea.TakeTurn(id, reply);
        player.Run("wait 3");
        // Names split on '_' give both values; for example, "t_6_6" gives "6" and "6", a double.
        // The highest double among the 14 tiles in hand must become the center tile.
        var doubles = dealt.opponentTiles.Concat(reply.opponentTiles).Select(t => t.name.Split('_')).Where(v => v[1] == v[2]).Select(v => int.Parse(v[1]));
        var center = Player.Get<GameObject>("centerTile");
        Assert.Equal(doubles.Max(), Player.Values(center).SideValue1);
        // The last ChallengeTurnTaken is Alma's opening move, which must name the center tile and
        // play it at the CENTER end.
        var opened = JsonUtility.FromJson<SerializableGameData>(bea.Messages("ChallengeTurnTaken").Last()["data"].ToJsonString());
        Assert.Equal(center.name, opened.lastMovedTileName);
        Assert.Equal(EndPlayed.CENTER, opened.endPlayed);
    }

    [Fact]
    public void TheChallengerSeesADeclineAndCanWithdrawWhileWaiting()
    {
        var (player, bea, id) = AlmaChallengesBea();
        bea.Send("DeclineChallenge", ("challengeId", id));
        player.Run("wait 1");
        // The modal shows the localized "opponent declined" text, and okButton then returns to the
        // menu.
        Assert.Equal(LanguageManager.Instance.GetString("opponent declined"), Player.Text("modalText"));
        player.Run("press okButton");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
        player.Run("call OnPlayWithFriendsClick");
        player.Run("call OnPlayClick");
        player.Run("press challenge_Bea");
        player.Run("call OnMenuPanel");
        player.Run("call OnExit");
        // Leaving while still waiting for Bea to join withdraws the challenge, so the server sends
        // Bea exactly one ChallengeWithdrawn.
        player.Run("press yesButton");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
        Assert.Single(bea.Messages("ChallengeWithdrawn"));
    }

    [Fact]
    public void AnotherChallengeDeclinedOrCompletedLeavesTheOpenMatchAlone()
    {
        var (player, bea, id) = AlmaChallengesBea();
        var cleo = new OtherDevice("c@x.org", "Cleo");
        string sent = null;
        // This is a second challenge from this device, to Cleo, and the callback keeps its id from
        // the response so Cleo can decline it.
        ChallengeManager.instance.CreateChallenge(cleo.Id, false, response => sent = (string)response.Data["challengeId"]);
        cleo.Send("DeclineChallenge", ("challengeId", sent));
        player.Run("wait 1");
        // Declining the Cleo challenge must not raise a modal over the match that is waiting for
        // Bea.
        Assert.False(Player.Active("modalDialog"));
        var other = cleo.Challenge(AccountController.Instance.uuId);
        // This device accepts Cleo's own challenge by a direct request, outside the screens, so
        // Cleo can then end it with CANCEL and this player named as winner.
        new GSRequest("AcceptChallenge").Set("challengeId", other).Send(null);
        cleo.Send("EndChallenge", ("challengeId", other), ("winnerId", AccountController.Instance.uuId),
            ("data", JsonNode.Parse(JsonUtility.ToJson(new SerializableGameData { status = GameStatus.CANCEL }))));
        player.Run("wait 1");
        Assert.False(Player.Active("modalDialog"));
        Assert.Equal("Waiting for opponent to join the table.", Player.Text("messageText"));
        // The match with Bea still deals normally afterwards, and seven tiles reach this hand.
        Deal(player, bea, id);
        Assert.Equal(7, Player.Get<List<GameObject>>("myTiles").Count);
    }

    [Fact]
    public void AnInvitationDuringAMatchLightsTheGameScenesCircle()
    {
        var (player, _, _) = AlmaChallengesBea();
        var cleo = new OtherDevice("c@x.org", "Cleo");
        // Cleo's invitation arrives while the Bea match keeps this device in GameScene, where the
        // notification circle must light.
        cleo.Challenge(AccountController.Instance.uuId);
        player.Run("wait 1");
        Assert.Equal("GameScene", Runtime.ActiveScene);
        Assert.True(Player.Active("notificationCircle"));
        player.Run("call OnNotifications");
        Assert.StartsWith("Cleo has invited you", Player.Text("invite_Cleo"));
    }

    [Fact]
    public void LeavingARunningMatchLosesTheBidToTheOpponent()
    {
        var (player, bea, id) = AlmaChallengesBea();
        Deal(player, bea, id);
        player.Run("call OnMenuPanel");
        player.Run("call OnExit");
        Assert.Equal(LanguageManager.Instance.GetString("if leave lose"), Player.Text("modalText"));
        player.Run("press yesButton");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
        // Leaving a dealt match costs the default bid of 5, so 20 coins become 15. Bea's
        // ChallengeComplete carries 25, which is 20 plus the bid, and game data marked CANCEL.
        Assert.EndsWith(" 15", Player.Text("coinsText"));
        var end = bea.Messages("ChallengeComplete").Single();
        Assert.Equal(25, (int)end["coins"]);
        Assert.Equal(GameStatus.CANCEL, JsonUtility.FromJson<SerializableGameData>(end["data"].ToJsonString()).status);
    }

    [Fact]
    public void AnInvitationIsNotifiedAndCanBeRejectedOrAccepted()
    {
        var player = new Player();
        player.Register("b@x.org", "p", "Bea");
        var alma = new OtherDevice("a@x.org", "Alma");
        alma.Challenge(AccountController.Instance.uuId);
        player.Run("wait 1");
        Assert.True(Player.Active("notificationCircle"));
        player.Run("call OnNotificationsClick");
        // The default options are double six, 50 points and a bid of 5 coins.
        Assert.Equal("Alma has invited you to play Double 6 to 50 points. ¢ 5", Player.Text("invite_Alma"));
        // Rejecting sends Alma one ChallengeDeclined and removes both the invite entry and the
        // notification circle.
        player.Run("press reject_Alma");
        Assert.Single(alma.Messages("ChallengeDeclined"));
        Assert.False(Player.Active("notificationCircle"));
        Assert.False(Player.Active("invite_Alma"));
        player.Run("press closeChallenges");
        // Alma challenges again with a maximum score of 100 and a bid of 10, the values shown
        // after accepting.
        alma.Challenge(AccountController.Instance.uuId, 100, 10);
        player.Run("wait 1");
        player.Run("call OnNotificationsClick");
        player.Run("press accept_Alma");
        Assert.Equal("Waiting for opponent to start game.", Player.Text("messageText"));
        Assert.Equal("To: 100", Player.Text("maxScoreText"));
        Assert.Equal("¢ 10", Player.Text("bidCoinsText"));
        Assert.Single(alma.Messages("ChallengeStarted"));
    }

    [Fact]
    public void TheOpponentLeavingWinsMeTheBid()
    {
        var player = new Player();
        player.Register("b@x.org", "p", "Bea");
        var alma = new OtherDevice("a@x.org", "Alma");
        var id = alma.Challenge(AccountController.Instance.uuId);
        player.Run("wait 1");
        player.Run("call OnNotificationsClick");
        player.Run("press accept_Alma");
        // Alma ends the accepted match with CANCEL and this player as winner, which counts as her
        // leaving, so the bid of 5 raises 20 coins to 25.
        alma.Send("EndChallenge", ("challengeId", id), ("winnerId", AccountController.Instance.uuId),
            ("data", JsonNode.Parse(JsonUtility.ToJson(new SerializableGameData { status = GameStatus.CANCEL }))));
        player.Run("wait 1");
        Assert.Equal("Opponent left the game, you win", Player.Text("modalText"));
        player.Run("press okButton");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
        Assert.EndsWith(" 25", Player.Text("coinsText"));
    }

    /// <summary>Bea, on this device, has accepted Alma's challenge; Alma has taken a turn that leaves Bea one tile from winning.</summary>
    public static (Player, OtherDevice) OneTileFromWinning()
    {
        var player = new Player();
        player.Register("b@x.org", "p", "Bea");
        var alma = new OtherDevice("a@x.org", "Alma");
        var id = alma.Challenge(AccountController.Instance.uuId);
        // The challenge is accepted by a direct request, without going through the notifications
        // screen.
        new GSRequest("AcceptChallenge").Set("challengeId", id).Send(null);
        // Alma's turn is written as this device reads it. Center t_6_6 is open at 6 on both ends,
        // Bea's only tile t_2_6 is in myTiles, and Alma holds two doubles. myScore 40 shows as
        // Bea's score.
        var turn = new SerializableGameData { maxValue = 6, gameMaxScore = 50, myScore = 40, valueFirst = 6, valueLast = 6, centerTile = "t_6_6",
            lastMovedTileName = "t_6_6", endPlayed = EndPlayed.CENTER, status = GameStatus.WAITING_TURN };
        turn.tableTiles.Add(Tile("t_6_6", 0, 0));
        turn.myTiles.Add(Tile("t_2_6", 0, -12.4f));
        turn.opponentTiles.AddRange(new[] { Tile("t_5_5", 0, 12.4f), Tile("t_4_4", 1.1f, 12.4f) });
        alma.TakeTurn(id, turn);
        player.Run("wait 1");
        return (player, alma);
    }

    [Theory]
    [InlineData("OnNotificationsClick")]
    [InlineData("OnNotifications")]
    public void AMatchOnMyTurnOpensFromTheListInTheMenuOrInAnotherGameAndWinningItTakesTheBid(string notifications)
    {
        var (player, alma) = OneTileFromWinning();
        Assert.True(Player.Active("notificationCircle"));
        // In the OnNotifications case, Bea first joins a second match with Alma, so she opens the
        // list from inside a waiting game.
        if (notifications == "OnNotifications")
        {
            alma.Challenge(AccountController.Instance.uuId);
            player.Run("wait 1");
            player.Run("call OnNotificationsClick");
            player.Run("press accept_Alma");
            Assert.Equal("Waiting for opponent to start game.", Player.Text("messageText"));
        }
        player.Run("call " + notifications);
        Assert.Equal("Your Turn! Alma", Player.Text("turn_Alma"));
        player.Run("press play_Alma");
        Assert.Equal("40", Player.Text("myScoreText"));
        // Dragging t_2_6 onto the center plays its 6 against an open 6 and empties Bea's hand. Her
        // coins become 25, and Alma's ChallengeComplete carries 20 minus 5, or 15.
        player.Run("drag t_2_6 0 0");
        Assert.StartsWith("You Win!", Player.Text("modalText"));
        player.Run("press okButton");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
        Assert.EndsWith(" 25", Player.Text("coinsText"));
        Assert.Equal(15, (int)alma.Messages("ChallengeComplete").Single()["coins"]);
    }
}
