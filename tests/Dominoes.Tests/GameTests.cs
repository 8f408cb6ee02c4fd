/*
 * Plays whole offline practice games and checks that they end at the chosen score and go back to
 * the menu. Practice steps through the menus in order: offline practice, practice, a level, the
 * doubles toggle and the score toggle, then play. The seed fixes the deal.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class GameTests
{
    static Player Practice(string level, string doubles, string score, int seed = 1)
    {
        var player = new Player(seed: seed);
        player.Run("call OnPracticeOffline");
        player.Run("call OnPracticeClick");
        player.Run("call " + level);
        player.Run($"toggle {doubles} on");
        player.Run($"toggle {score} on");
        player.Run("call OnPlayClick");
        return player;
    }

    [Fact]
    public void BeginnerDrawGameToFiftyPointsEndsBackAtTheMenu()
    {
        var player = Practice("OnBeginner", "double6Draw", "score50");
        Assert.Equal("GameScene", Runtime.ActiveScene);
        Assert.Equal("Draw 7 tiles.", Player.Text("messageText"));
        var seen = player.PlayToEnd();
        var final = seen.Last(s => s != null && s.Contains("Final Score"));
        // Every number after a colon in the final score text is taken, so "A: 52 B: 31" would give
        // 52 and 31, and the higher one must reach 50.
        var scores = System.Text.RegularExpressions.Regex.Matches(final, @":\s*(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.True(scores.Max() >= 50, final);
        Assert.Contains("messageText: You don't have. Draw a tile.", seen);
        Assert.Equal("MenuScene", Runtime.ActiveScene);
    }

    [Fact]
    public void AdvancedBlockGameWithDoubleNineCountsRoundsToTwo()
    {
        var player = Practice("OnAdvance", "double9Block", "score2of3");
        Assert.Equal("Draw 10 tiles.", Player.Text("messageText"));
        var seen = player.PlayToEnd();
        var final = seen.Last(s => s != null && s.Contains("Final Score"));
        var scores = System.Text.RegularExpressions.Regex.Matches(final, @":\s*(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // With score2of3 the score counts rounds won, so the winner ends on exactly 2.
        Assert.Equal(2, scores.Max());
        Assert.Equal("MenuScene", Runtime.ActiveScene);
    }
}
