/*
 * Tests quick-match search between the Player under test, which registers through the menu, and a
 * second device registered on the same server. The order of FindMatch, CreateChallenge and wait
 * calls decides which side creates the match. The tests then check what each side shows or
 * receives when the search succeeds, times out, is closed, outlives the menu, or outlives the host
 * process. The second device's side is observed only through its Messages inbox.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GameSparks.Api.Requests;
using UnityEngine;
using Xunit;

public class QuickMatchTests
{
    static (Player, OtherDevice) Searching()
    {
        var player = new Player();
        player.Register("a@x.org", "p", "Alma");
        var bea = new OtherDevice("b@x.org", "Bea");
        return (player, bea);
    }

    [Fact]
    public void TheFirstSearcherCreatesTheMatchAndDealsAtOnce()
    {
        var (player, bea) = Searching();
        player.Run("call OnQuickMatchClick");
        Assert.Equal("Alma", Player.Text("myNameText"));
        // The Player searched first, so when the other device searches the Player is expected to
        // create the challenge itself and deal at once.
        bea.Send("FindMatch");
        player.Run("wait 1");
        Assert.Equal("Draw 7 tiles.", Player.Text("messageText"));
        Assert.Equal("To: 2", Player.Text("maxScoreText"));
        Assert.Equal("¢ 5", Player.Text("bidCoinsText"));
        var found = bea.Messages("MatchFound").Single();
        var invite = bea.Messages("ChallengeIssued").Single();
        // The match-found message is expected to name the Player's own account id as the opponent.
        Assert.Equal(AccountController.Instance.uuId, (string)found["opponentId"]);
        Assert.True((bool)invite["quick"]);
    }

    [Fact]
    public void TheSecondSearcherAcceptsTheOthersMatchAndWaitsForTheFirstTurn()
    {
        var (player, bea) = Searching();
        // Here the other device searches first, so the Player is expected to wait for a challenge,
        // which the test then sends by hand with quick set to true.
        bea.Send("FindMatch");
        player.Run("call OnQuickMatchClick");
        bea.Send("CreateChallenge", ("opponentId", AccountController.Instance.uuId), ("maxDouble", 6), ("maxScore", 2), ("gameMode", 0),
            ("scoreMode", 0), ("bid", 5), ("quick", true));
        player.Run("wait 1");
        Assert.Equal("Waiting for opponent to start game.", Player.Text("messageText"));
        Assert.Single(bea.Messages("ChallengeStarted"));
    }

    [Fact]
    public void SearchingAloneEndsInMatchNotFoundAndClosingCancelsTheSearch()
    {
        var (player, bea) = Searching();
        player.Run("call OnQuickMatchClick");
        // Twenty-two seconds of waiting are expected to end the search with "Match Not Found" and
        // close the panel.
        Assert.Contains("standByText: Match Not Found", player.Run("wait 22"));
        Assert.False(Player.Active("quickMatchPanel"));
        player.Run("call OnQuickMatchClick");
        // Closing the panel is expected to cancel the search, so the later FindMatch finds nobody.
        player.Run("call OnQuickMatchClose");
        bea.Send("FindMatch");
        player.Run("wait 1");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
        Assert.Empty(bea.Messages("MatchFound"));
    }

    [Fact]
    public void AMatchFoundAfterTheMenuHasGoneStartsNoChallenge()
    {
        var (player, bea) = Searching();
        player.Run("call OnQuickMatchClick");
        // Starting a practice game leaves the menu while the search is still open. The server
        // still pairs the players, but no challenge is issued and the game stays single-player.
        player.Run("call OnPracticeClick");
        player.Run("call OnPlayClick");
        bea.Send("FindMatch");
        player.Run("wait 1");
        Assert.Single(bea.Messages("MatchFound"));
        Assert.Empty(bea.Messages("ChallengeIssued"));
        Assert.Equal(1, GameGlobal.NumberOfPlayers);
    }

    [Fact]
    public void AHostThatEndsWhileSearchingTakesItsSearchWithIt()
    {
        var (_, bea) = Searching();
        // Program.Main is fed a single command through Console.In and returns after it; the search
        // it started is expected not to outlive it.
        Console.SetIn(new StringReader("call OnQuickMatchClick"));
        Program.Main();
        bea.Send("FindMatch");
        Assert.Empty(bea.Messages("MatchFound"));
    }

    [Fact]
    public void AnOfflinePlayerLogsInFirstAndAPlayerWithoutCoinsIsToldToBuy()
    {
        var player = new Player();
        player.Run("press offlineButton");
        var bea = new OtherDevice("b@x.org", "Bea");
        player.Run("call OnQuickMatchClick");
        Assert.True(Player.Active("loginPanel"));
        player.Run("press loginWithEmailButton");
        player.Run("call OnOpenRegisterWithEmail");
        player.Run("type emailRegisterInput a@x.org");
        player.Run("type passwordRegisterInput p");
        player.Run("call OnRegister");
        Assert.True(Player.Active("quickMatchPanel"));
        player.Run("call OnQuickMatchClose");
        // The Player accepts a 20-coin challenge and the other device ends it as the winner, which
        // is expected to leave the Player too few coins for a quick match.
        var id = bea.Challenge(AccountController.Instance.uuId, bid: 20);
        // Sent without switching GS.PlayerId, so it runs under the Player's own session; the
        // callback is null.
        new GSRequest("AcceptChallenge").Set("challengeId", id).Send(null);
        bea.Send("EndChallenge", ("challengeId", id), ("winnerId", bea.Id), ("data", JsonNode.Parse(JsonUtility.ToJson(new SerializableGameData()))));
        player.Run("wait 1");
        Assert.Contains("standByText: " + LanguageManager.Instance.GetString("insufficient coins buy"), player.Run("call OnQuickMatchClick"));
        Assert.False(Player.Active("quickMatchPanel"));
    }
}
