/*
 * Drives the menu scene through Player's text commands ("press", "call", "toggle") and checks the
 * outcome by reading named UI texts and testing whether named objects can be found in the scene.
 * Each test builds a new Player, so it starts with its own prefs and server files. The
 * practice-options test restarts the same Player and expects options chosen before the restart to
 * come back, because Restart keeps that Player's folder and prefs file. The language test passes a
 * LANG value to the constructor and expects every label and message in that language.
 */
using System;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void OfflineStartShowsCoinsAndTheLoginDialog()
    {
        // The constructor alone loads the menu; the instance is discarded because Text and Active
        // are static lookups.
        new Player();
        Assert.Equal("¢ 0", Player.Text("coinsText"));
        Assert.True(Player.Active("loginPanel"));
        Assert.Equal("Offline", Player.Text("userStatusButton"));
    }

    [Fact]
    public void PracticeOfflineClosesTheDialogAndStatusReopensIt()
    {
        var player = new Player();
        player.Run("press offlineButton");
        Assert.False(Player.Active("loginPanel"));
        Assert.Equal("Offline", Player.Text("userStatusButton"));
        player.Run("press userStatusButton");
        Assert.True(Player.Active("loginPanel"));
        // Run reports a disabled button instead of pressing it, so once offline the offline button
        // is expected to refuse a second press.
        Assert.Equal("offlineButton is disabled", player.Run("press offlineButton"));
        player.Run("press loginCloseButton");
        Assert.False(Player.Active("loginPanel"));
    }

    [Fact]
    public void PracticeOptionsStartTheGameAndAreKeptForTheNextStart()
    {
        var player = new Player();
        player.Run("call OnPracticeClick");
        player.Run("call OnAdvance");
        player.Run("toggle double9Block on");
        player.Run("toggle score3of5 on");
        player.Run("call OnPlayClick");
        Assert.Equal("Draw 10 tiles.", Player.Text("messageText"));
        Assert.Equal("To: 3", Player.Text("maxScoreText"));
        // Restart reuses the same folder and prefs file, which is how the toggles set above are
        // expected to survive into the next start.
        player.Restart();
        player.Run("call OnPracticeClick");
        player.Run("call OnBeginner");
        // Program.Look returns a text dump of the scene, so toggle states are checked by matching
        // "name [on]" or "name [off]" substrings.
        Assert.Contains("double9Block [on]", Program.Look());
        Assert.Contains("score3of5 [on]", Program.Look());
        Assert.Contains("double6Draw [off]", Program.Look());
        player.Run("call OnCloseOptionsClick");
        player.Run("call OnClosePracticeClick");
        Assert.False(Player.Active("optionsPanel") || Player.Active("practicePanel"));
    }

    [Fact]
    public void LoadingWithoutASavedGameSaysSoAndReturnsToTheMenu()
    {
        var player = new Player();
        player.Run("press offlineButton");
        player.Run("call OnPracticeClick");
        player.Run("call OnLoadGameClick");
        Assert.Equal("No saved game!", Player.Text("modalText"));
        player.Run("press okButton");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
    }

    [Fact]
    public void HowToPlayStepsForwardAndBack()
    {
        var player = new Player();
        player.Run("call OnHowToPlay");
        Assert.True(Player.Active("step1Panel"));
        player.Run("call OnNextClick");
        player.Run("call OnNextClick");
        Assert.True(Player.Active("step3Panel") && !Player.Active("step2Panel"));
        // The expected dump puts a panel's name on its own line, followed by its children indented
        // four spaces.
        Assert.Contains("step3Panel:" + Environment.NewLine + "    Game Rules: Game Rules", Program.Look());
        player.Run("call OnPreviousClick");
        Assert.True(Player.Active("step2Panel"));
        player.Run("call OnNextClick");
        player.Run("call OnNextClick");
        // From step 2, two Next presses go past step 3, which is expected to close the whole
        // how-to panel.
        Assert.False(Player.Active("howToPlayPanel"));
    }

    [Fact]
    public void MenuOpensClosesAndExitQuits()
    {
        var player = new Player();
        player.Run("call OnMenuClick");
        Assert.True(Player.Active("menuPanel"));
        player.Run("call OnCloseMenu");
        Assert.False(Player.Active("menuPanel"));
        player.Run("call OnExitClick");
        // Exiting is observed through Runtime.QuitRequested, so the test process itself keeps
        // running.
        Assert.True(Runtime.QuitRequested);
    }

    [Theory]
    [InlineData("es_ES.UTF-8", "Login como Visitante", "No hay juego salvado!")]
    [InlineData("pt_BR.UTF-8", "Login como visitante", "No jogo salvo!")]
    public void LabelsAndMessagesFollowTheSystemLanguage(string lang, string guestLabel, string noSaved)
    {
        var player = new Player(lang);
        Assert.Equal(guestLabel, Player.Text("loginAsGuestButton"));
        player.Run("press offlineButton");
        player.Run("call OnPracticeClick");
        player.Run("call OnLoadGameClick");
        Assert.Equal(noSaved, Player.Text("modalText"));
    }
}
