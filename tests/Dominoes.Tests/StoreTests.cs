/*
 * Covers the coin store, the rewarded video, invitations and sharing a win. Printed captures
 * console output to check the links and Facebook actions the game prints.
 * BillingStore.SetPaidForTest and environment variables switch payment, ad failure and the
 * Facebook user.
 */
using System;
using System.IO;
using Billing;
using Xunit;

public class StoreTests
{
    /// <summary>
    /// Console.Out is restored in finally even if the action throws; everything written in between
    /// is returned.
    /// </summary>
    static string Printed(Action action)
    {
        var output = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try { action(); }
        finally { Console.SetOut(output); }
        return captured.ToString();
    }

    [Fact]
    public void TheStoreAsksToLogInAndAPurchaseCreditsCoinsOnlyWhenPaid()
    {
        var player = new Player();
        Assert.Contains("standByText: Login to do this operation.", player.Run("call OnStoreClick"));
        player.Register("a@x.org", "p", "Alma");
        Assert.True(Player.Active("storePanel"));
        // Payment is off, so the purchase is expected to close the store without credit, leaving
        // the balance that ends in 20.
        player.Run("call Buy500Coins");
        Assert.False(Player.Active("storePanel"));
        Assert.EndsWith(" 20", Player.Text("coinsText"));
        BillingStore.SetPaidForTest(true);
        // The paid flag is reset in finally so later tests are not left paying; the expected 2020
        // is 20 plus 2000.
        try { player.Run("call Buy2000Coins"); }
        finally { BillingStore.SetPaidForTest(false); }
        Assert.Equal("¢ : 2020", Player.Text("coinsText"));
    }

    [Fact]
    public void AWatchedVideoCreditsTheRewardAndAFailedOneSaysSo()
    {
        var player = new Player();
        player.Register("a@x.org", "p", "Alma");
        player.Run("call OnStoreClick");
        player.Run("press claimButton");
        // With a starting balance of 20, the claimed reward is expected to bring coins to 30.
        Assert.Equal("¢ : 30", Player.Text("coinsText"));
        Assert.False(Player.Active("standByPanel"));
        // This switch is cleared again by the next Player constructor.
        Environment.SetEnvironmentVariable("DOMINOES_ADS_FAIL", "1");
        player.Run("call OnStoreClick");
        Assert.Contains("standByText: Ad Failed", player.Run("press claimButton"));
        Assert.Equal("¢ : 30", Player.Text("coinsText"));
    }

    [Fact]
    public void InvitationsGoBySmsOrEmailAndByFacebook()
    {
        var player = new Player();
        player.Run("call OnShowInviteFriends");
        Assert.True(Player.Active("invitePanel"));
        // The expected SMS body is the invitation text in percent-encoded form.
        Assert.Contains("open: sms:?body=Play%20domino%20with%20me%21%20Download%20it%20for%20FREE", Printed(() => player.Run("call OnInviteSMSFriends")));
        Assert.False(Player.Active("invitePanel"));
        Environment.SetEnvironmentVariable("DOMINOES_FACEBOOK_USER", "Carla");
        player.Run("call OnShowInviteFriends");
        Assert.Contains("facebook invite: Play domino with me! Download it for FREE", Printed(() => player.Run("call OnInviteFBFriends")));
    }

    [Fact]
    public void AWinAgainstAnotherPlayerIsSharedOnFacebook()
    {
        // Starts one tile from winning a challenge; opening the notification and pressing play
        // loads the game, and dragging the last tile wins 5 coins.
        var (player, _) = MatchTests.OneTileFromWinning();
        Environment.SetEnvironmentVariable("DOMINOES_FACEBOOK_USER", "Bea");
        player.Run("call OnNotificationsClick");
        player.Run("press play_Alma");
        player.Run("drag t_2_6 0 0");
        Assert.Contains("facebook share: I just won 5 domicoins! COME AND PLAY WITH ME.", Printed(() => player.Run("press shareButton")));
        Assert.False(Player.Active("shareButton"));
    }
}
