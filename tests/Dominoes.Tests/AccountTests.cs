/*
 * Checks sign-in and account flows from start to finish. Each case starts a fresh Player, drives
 * the screens with press, type and call commands, and reads back the texts shown. Restart checks
 * what a later start remembers, and Device switches to another device that shares the same server
 * accounts. Environment variables choose the Facebook user and the server file.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class AccountTests
{
    [Fact]
    public void GuestLoginShowsTheNameAndTheNextStartLogsInByItself()
    {
        var player = new Player();
        player.Run("press loginAsGuestButton");
        player.Run("type guestDisplayNameInput Ana");
        player.Run("call OnCreateGuestLogin");
        Assert.Equal("Ana", Player.Text("userStatusButton"));
        Assert.Equal(Color.green, GameObject.Find("userStatusIcon").GetComponent<UnityEngine.UI.Image>().color);
        // A new guest account starts with 20 coins.
        Assert.Equal("¢ : 20", Player.Text("coinsText"));
        player.Restart();
        Assert.False(Player.Active("loginPanel"));
        Assert.Equal("Ana", Player.Text("userStatusButton"));
    }

    [Fact]
    public void RegisterSignOutAndLogInAgainWithEmailButNotWithAWrongPassword()
    {
        var player = new Player();
        player.Register("bo@x.org", "pw1", "Bo");
        Assert.Equal("Bo", Player.Text("userStatusButton"));
        // The account file a.json in the player's folder must not hold the password as it was
        // typed.
        Assert.DoesNotContain("pw1", File.ReadAllText(Path.Combine(player.Folder, "a.json")));
        player.Restart();
        Assert.Equal("Bo", Player.Text("userStatusButton"));
        player.Run("call OnMenuClick");
        player.Run("call OnSignOut");
        Assert.Equal("Offline", Player.Text("userStatusButton"));
        player.Run("press userStatusButton");
        // After sign-out the guest button is disabled, so Run reports that instead of pressing it.
        Assert.Equal("loginAsGuestButton is disabled", player.Run("press loginAsGuestButton"));
        player.Run("press loginWithEmailButton");
        player.Run("type passwordLoginInput wrong");
        // Run returns what the command caused to be shown, such as the standByText message, so the
        // failed login is checked from its result.
        Assert.Contains("standByText: Error logging in", player.Run("call OnLoginWithEmail"));
        Assert.Equal("Offline", Player.Text("userStatusButton"));
        player.Run("press userStatusButton");
        player.Run("press loginWithEmailButton");
        // The email field already holds the registered address, although this flow typed only the
        // password.
        Assert.Equal("bo@x.org", GameObject.Find("emailLoginInput").GetComponent<UnityEngine.UI.InputField>().text);
        player.Run("call OnLoginWithEmail");
        Assert.Equal("Bo", Player.Text("userStatusButton"));
    }

    [Fact]
    public void AnotherDeviceGetsTheAccountsCoinsAndCannotRegisterItsEmailAgain()
    {
        var player = new Player();
        player.Register("bo@x.org", "pw1", "Bo");
        // Device "b" followed by Restart gives a device that has not signed in but shares the
        // server's accounts. Registering the taken email there fails and leaves it Offline.
        // Logging in with the first password brings back Bo and his coins.
        player.Device("b");
        player.Restart();
        player.Register("bo@x.org", "pw2", "Other");
        Assert.Equal("Offline", Player.Text("userStatusButton"));
        player.Run("press userStatusButton");
        player.Run("press loginWithEmailButton");
        player.Run("type emailLoginInput bo@x.org");
        player.Run("type passwordLoginInput pw1");
        player.Run("call OnLoginWithEmail");
        Assert.Equal("Bo", Player.Text("userStatusButton"));
        Assert.Equal("¢ : 20", Player.Text("coinsText"));
    }

    [Fact]
    public void FacebookLoginSignsInTheSetUserAndFailsWithoutOne()
    {
        var player = new Player();
        // With no Facebook user set, the login fails. Once DOMINOES_FACEBOOK_USER is set, its
        // value becomes the signed-in name, a profile picture is set, and the login survives a
        // restart.
        Assert.Contains("standByText: Error logging in", player.Run("press loginWithFacebookButton"));
        Environment.SetEnvironmentVariable("DOMINOES_FACEBOOK_USER", "Carla");
        player.Run("press userStatusButton");
        player.Run("press loginWithFacebookButton");
        Assert.Equal("Carla", Player.Text("userStatusButton"));
        Assert.NotNull(UserManager.instance.profilePicture);
        player.Restart();
        Assert.Equal("Carla", Player.Text("userStatusButton"));
    }

    [Fact]
    public void WithoutTheServerLoginSaysItCannotConnectAndStaysOffline()
    {
        var player = new Player();
        // DOMINOES_SERVER names the server's file, and a path that does not exist makes login
        // report that it cannot connect.
        Environment.SetEnvironmentVariable("DOMINOES_SERVER", "/nonexistent/dominoes/server.json");
        player.Run("press loginAsGuestButton");
        player.Run("type guestDisplayNameInput Ana");
        Assert.Contains("standByText: Cannot connect to the internet", player.Run("call OnCreateGuestLogin"));
        Assert.Equal("Offline", Player.Text("userStatusButton"));
    }

    [Fact]
    public void PracticeOfflineSignsOutALoggedInPlayer()
    {
        var player = new Player();
        player.Run("press loginAsGuestButton");
        player.Run("type guestDisplayNameInput Ana");
        player.Run("call OnCreateGuestLogin");
        player.Run("press userStatusButton");
        // The offline button signs the player out, so the next start shows the login panel again.
        player.Run("press offlineButton");
        Assert.Equal("Offline", Player.Text("userStatusButton"));
        player.Restart();
        Assert.True(Player.Active("loginPanel"));
    }
}
