using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class TableTests
{
    /// <summary>A practice game against the beginner CPU, dealt and waiting for my move.</summary>
    static Player Dealt(int seed = 1) => Dealt(seed, new List<string>());

    static Player Dealt(int seed, List<string> seen)
    {
        var player = new Player(seed: seed);
        player.Run("press offlineButton");
        player.Run("call OnPracticeClick");
        player.Run("call OnBeginner");
        player.Run("call OnPlayClick");
        // At most 40 steps, so a deal that never reaches my move returns instead of looping
        // forever.
        for (var i = 0; i < 40 && !(Player.Get<bool>("myTurn") && Player.Get<bool>("canMove")); i++)
        {
            var free = Player.Get<List<GameObject>>("tiles").FirstOrDefault(t => t.transform.position.x > -31);
            seen.AddRange(player.Run(Player.Get<GameStatus>("status") == GameStatus.DRAWING ? $"tap {free.transform.position.x} {free.transform.position.z}" : "wait 1").Split('\n'));
        }
        return player;
    }

    static List<GameObject> Mine => Player.Get<List<GameObject>>("myTiles");

    [Fact]
    public void TilesReorderInTheHolderAndFlipAtTheBottomOfTheScreen()
    {
        var player = Dealt();
        var moved = Mine[0];
        // Dropping the tile in the holder row (z of -13) at the x of Mine[3] is expected to move
        // it to index 3.
        player.Run($"drag {moved.name} {Mine[3].transform.position.x} -13");
        Assert.Equal(3, Mine.IndexOf(moved));
        var values = (Player.Values(moved).SideValue1, Player.Values(moved).SideValue2);
        // Dropping lower on the screen (z of -18) is expected to swap the tile's two side values
        // while keeping it in the hand.
        player.Run($"drag {moved.name} {moved.transform.position.x} -18");
        Assert.Equal((values.Item2, values.Item1), (Player.Values(moved).SideValue1, Player.Values(moved).SideValue2));
        Assert.Contains(moved, Mine);
        // A non-numeric coordinate makes Run throw FormatException, and no drag may be left in
        // progress afterwards.
        Assert.Throws<System.FormatException>(() => player.Run($"drag {moved.name} x -13"));
        Assert.False(Player.Get<bool>("isDragging"));
    }

    [Fact]
    public void LeavingWithSaveKeepsTheGameForLoadAfterARestart()
    {
        var player = Dealt();
        var mine = Mine.Select(t => t.name).ToList();
        var table = Player.Get<List<GameObject>>("tableTiles").Select(t => t.name).ToList();
        // Exiting through the game menu asks whether to save; Yes saves the game and returns to
        // the menu.
        player.Run("call OnMenuPanel");
        player.Run("call OnExit");
        Assert.Equal(LanguageManager.Instance.GetString("want to save"), Player.Text("modalText"));
        player.Run("press yesButton");
        Assert.Equal("MenuScene", Runtime.ActiveScene);
        player.Restart();
        player.Run("press offlineButton");
        player.Run("call OnPracticeClick");
        player.Run("call OnLoadGameClick");
        Assert.Equal("GameScene", Runtime.ActiveScene);
        Assert.Equal(mine, Mine.Select(t => t.name));
        Assert.Equal(table, Player.Get<List<GameObject>>("tableTiles").Select(t => t.name));
        var seen = new List<string>();
        Assert.True(player.Play(seen));
        // Playing one tile must shrink the hand by one; on failure the message shows every output
        // line seen and the scene dump.
        Assert.True(mine.Count - 1 == Mine.Count, string.Join("\n", seen) + Program.Look());
    }

    [Fact]
    public void CameraSoundAndGameMenu()
    {
        var player = Dealt();
        var top = Player.Game.topCamera.transform.position;
        var front = Player.Game.frontCamera.transform.position;
        player.Run("toggle cameraButton on");
        // The camera toggle is expected to swap the positions of the two cameras.
        Assert.Equal(front, Player.Game.topCamera.transform.position);
        Assert.Equal(top, Player.Game.frontCamera.transform.position);
        player.Run("call OnMenuPanel");
        player.Run("toggle soundToggle off");
        var count = Mine.Count;
        // While the game menu is open, Play's drag is expected to leave the hand unchanged.
        player.Play();
        Assert.Equal(count, Mine.Count);
        player.Run("call OnCloseMenu");
        Assert.False(Player.Active("menuPanel"));
        player.Restart();
        player.Run("call OnPracticeClick");
        player.Run("call OnBeginner");
        player.Run("call OnPlayClick");
        // The sound setting is expected to survive a restart into a new game.
        Assert.False(Player.Game.soundToggle.isOn);
    }

    [Fact]
    public void TheHighestDoubleStartsTheFirstRound()
    {
        var starters = new HashSet<string>();
        // Seeds from 1 to 29 are tried until both start messages, the one for me and the one for
        // the opponent, have been seen.
        for (var seed = 1; seed < 30 && starters.Count < 2; seed++)
        {
            var seen = new List<string>();
            Dealt(seed, seen);
            var all = Mine.Concat(Player.Get<List<GameObject>>("opponentTiles")).Concat(Player.Get<List<GameObject>>("tableTiles")).Select(Player.Values);
            // Only tiles with equal sides count as doubles, so if 5_5 is the largest double dealt
            // anywhere, highest is 5.
            var highest = all.Where(v => v.SideValue1 == v.SideValue2).Max(v => (int)v.SideValue1);
            Assert.Equal(highest, Player.Values(Player.Get<GameObject>("centerTile")).SideValue1);
            // The first output line containing "double" is taken as the start announcement.
            var start = seen.First(m => m.Contains("double"));
            Assert.Contains(start, new[] { $"messageText: You start the game with double {highest}.", $"messageText: Opponent starts with double {highest}." });
            starters.Add(start);
        }
        Assert.Equal(2, starters.Count);
    }
}
