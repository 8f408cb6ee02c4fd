/*
 * Builds a saved game by hand, stores it in PlayerPrefs under "SavedGame", and loads it through
 * the practice menu. Each test therefore starts from a known position: one centre double, fixed
 * hands for both sides, an empty boneyard and my turn. Tile names have the form t_a_b, and Load
 * reads the centre value from the part after the first underscore, so "t_6_6" makes both ends 6.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rules a round rests on, from saved games loaded through the menu.</summary>
public class RulesTests
{
    static SerializableTile Tile(string name, float x, float z, Vector3 rotation) =>
        new SerializableTile { name = name, position = new Vector3(x, z == 0 ? 3 : 3.7f, z), rotation = rotation };

    /// <summary>A saved game around a centre double with an empty boneyard, my turn.</summary>
    static Player Load(GameGlobal.ScoreModes mode, string center, string[] mine, string[] theirs)
    {
        var player = new Player();
        var value = int.Parse(center.Split('_')[1]);
        var sg = new SerializableGameData { gameMaxScore = 100, maxValue = 6, valueFirst = value, valueLast = value, centerTile = center, myDisplayName = "You", opponentDisplayName = "CPU" };
        sg.tableTiles.Add(Tile(center, 0, 0, new Vector3(-90, 0, 0)));
        sg.myTiles.AddRange(mine.Select((t, i) => Tile(t, i * 1.1f, -12.4f, new Vector3(0, 180, 0))));
        sg.opponentTiles.AddRange(theirs.Select((t, i) => Tile(t, i * 1.1f, 12.4f, Vector3.zero)));
        PlayerPrefs.SetString("SavedGame", JsonUtility.ToJson(sg));
        player.Run("press offlineButton");
        player.Run("call OnPracticeClick");
        // The saved data built here carries no score mode, so ScoreMode is set on the static
        // before loading.
        GameGlobal.ScoreMode = mode;
        player.Run("call OnLoadGameClick");
        return player;
    }

    [Theory]
    [InlineData(GameGlobal.ScoreModes.POINT, "11")]
    [InlineData(GameGlobal.ScoreModes.ROUND, "1")]
    public void DominoAfterTheCpuPassesScoresPointsOrARound(GameGlobal.ScoreModes mode, string score)
    {
        // Playing 1_6 on the 6 end leaves ends 1 and 6; the CPU's 4_5 and 0_2 match neither, so it
        // passes. Then 1_1 empties my hand, scoring 11 in point mode (4+5+0+2 left in the CPU's
        // hand) or 1 round in round mode.
        var player = Load(mode, "t_6_6", new[] { "t_1_6", "t_1_1" }, new[] { "t_4_5", "t_0_2" });
        player.Run("drag t_1_6 0 0");
        Assert.Equal("Opponent Passes!", Player.Text("modalText"));
        player.Run("press okButton");
        player.Run("drag t_1_1 1.6 0");
        Assert.Equal(score, Player.Text("myScoreText"));
        Assert.Equal("0", Player.Text("opponentScoreText"));
        Assert.StartsWith("You win the round!", Player.Text("modalText"));
    }

    [Fact]
    public void PassingUntilNobodyCanPlayBlocksTheGameAndTheLighterHandWins()
    {
        var player = Load(GameGlobal.ScoreModes.POINT, "t_6_6", new[] { "t_2_3" }, new[] { "t_0_6", "t_4_5" });
        Assert.Equal("You Pass!", Player.Text("modalText"));
        var seen = player.Run("press okButton");
        Assert.Contains("messageText: Game Blocked!", seen);
        Assert.Equal("9", Player.Text("myScoreText"));
        Assert.StartsWith("You win the round!", Player.Text("modalText"));
    }

    [Fact]
    public void AnInvalidTileGoesBackToTheHolder()
    {
        var player = Load(GameGlobal.ScoreModes.POINT, "t_6_6", new[] { "t_2_3", "t_1_6" }, new[] { "t_0_6", "t_4_5" });
        // 2_3 matches neither end; the message names both end values and the tile is expected back
        // in the holder at z -12.4, compared to one decimal place.
        Assert.Contains("messageText: Invalid tile, try 6 or 6.", player.Run("drag t_2_3 0 0"));
        Assert.Equal(2, Player.Get<List<GameObject>>("myTiles").Count);
        Assert.Equal(-12.4f, GameObject.Find("t_2_3").transform.position.z, 1);
    }
}
