/*
 * Gives each test a fresh temporary folder holding per-device prefs files and a server file,
 * passes their paths to the game through environment variables, and loads the menu scene. Input
 * goes to Program.Run as text commands. State is read back by finding named objects and by
 * reflection on GameLogic's fields. PlayToEnd and Play form a simple automatic player that answers
 * dialogs, draws and makes moves. Parallel test runs are disabled for the assembly because this
 * setup lives in process-wide environment variables and statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the player as the host does, on a fresh device and server, and plays as a person would.</summary>
public class Player
{
    public readonly string Folder;

    public Player(string lang = "en_US.UTF-8", int seed = 1)
    {
        // Invariant culture keeps interpolated coordinates such as "1.6" in command strings free
        // of locale decimal commas.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        Folder = Path.Combine(Path.GetTempPath(), "dominoes-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        // Device "a" is selected before the first start, so the menu reads and writes a.json
        // inside the new folder.
        Device("a");
        Environment.SetEnvironmentVariable("DOMINOES_SERVER", Path.Combine(Folder, "server.json"));
        Environment.SetEnvironmentVariable("DOMINOES_SEED", seed.ToString());
        // Clearing these variables undoes switches that earlier tests set, such as the Facebook
        // user and ad failure in StoreTests.
        Environment.SetEnvironmentVariable("DOMINOES_FACEBOOK_USER", null);
        Environment.SetEnvironmentVariable("DOMINOES_ADS_FAIL", null);
        // LC_ALL is cleared because, by POSIX convention, it would take precedence over LANG.
        Environment.SetEnvironmentVariable("LC_ALL", null);
        Environment.SetEnvironmentVariable("LANG", lang);
        // Nulling the private static singleton makes LanguageManager be created again, so it picks
        // up the new LANG instead of the previous test's language.
        typeof(LanguageManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Restart();
    }

    /// <summary>Switches to another device's PlayerPrefs file.</summary>
    public void Device(string name) => Environment.SetEnvironmentVariable("DOMINOES_PREFS", Path.Combine(Folder, name + ".json"));

    /// <summary>Quits and starts the player again at the menu.</summary>
    public void Restart()
    {
        Runtime.Reset();
        Runtime.SceneBuilder = SceneBuilder.Build;
        Runtime.LoadScene("MenuScene");
        // Two frames run so that start-up code has executed before the test reads the scene.
        Runtime.Frames(2);
    }

    public string Run(string command) => Program.Run(command);

    public void Register(string email, string password, string name)
    {
        Run("press loginWithEmailButton");
        Run("call OnOpenRegisterWithEmail");
        Run("type emailRegisterInput " + email);
        Run("type passwordRegisterInput " + password);
        Run("type registerDisplayNameInput " + name);
        Run("call OnRegister");
    }

    /// <summary>
    /// Returns null instead of throwing when no text of that name exists.
    /// </summary>
    public static string Text(string name) => Program.Texts().TryGetValue(name, out var text) ? text : null;

    /// <summary>
    /// GameObject.Find returns only active objects, so an object that exists but is disabled also
    /// counts as inactive.
    /// </summary>
    public static bool Active(string name) => GameObject.Find(name) != null;

    /// <summary>
    /// Null when no GameLogic exists, for example while the menu scene is loaded.
    /// </summary>
    public static GameLogic Game => Runtime.All().Select(go => go.GetComponent<GameLogic>()).FirstOrDefault(g => g != null);

    public static T Get<T>(string field) => (T)typeof(GameLogic).GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Game);

    public static TileBehaviour Values(GameObject tile) => tile.GetComponent<TileBehaviour>();

    /// <summary>Plays the game on the table until the menu is back: draws, plays a matching tile at its end, answers dialogs.
    /// Returns every message and dialog text seen.</summary>
    public List<string> PlayToEnd(int maxSteps = 800)
    {
        var seen = new List<string>();
        // Stops as soon as the scene leaves GameScene, or after maxSteps, so a stuck game returns
        // what was seen instead of hanging.
        for (var step = 0; step < maxSteps && Runtime.ActiveScene == "GameScene"; step++)
        {
            if (Active("modalDialog"))
            {
                seen.Add(Text("modalText"));
                // OK is pressed when present, otherwise Yes; Run's output is split on '\n' so that
                // each line becomes its own entry.
                seen.AddRange(Run(Active("okButton") ? "press okButton" : "press yesButton").Split('\n'));
                continue;
            }
            var status = Get<GameStatus>("status");
            if (status == GameStatus.DRAWING || status == GameStatus.DRAWING_MORE)
            {
                // A tile with x greater than -31 is taken as still free to draw; if there is none,
                // the loop waits a second instead.
                var free = Get<List<GameObject>>("tiles").FirstOrDefault(t => t.transform.position.x > -31);
                seen.AddRange(Run(free == null ? "wait 1" : $"tap {free.transform.position.x} {free.transform.position.z}").Split('\n'));
                continue;
            }
            if (!Get<bool>("myTurn") || !Get<bool>("canMove") || !Play(seen)) seen.AddRange(Run("wait 1").Split('\n'));
        }
        return seen;
    }

    /// <summary>Drags a tile of mine that matches an end of the table to that end; false when none does.</summary>
    public bool Play(List<string> seen = null)
    {
        var table = Get<List<GameObject>>("tableTiles");
        int first = Get<int>("valueFirst"), last = Get<int>("valueLast");
        foreach (var tile in Get<List<GameObject>>("myTiles"))
        {
            var v = Values(tile);
            // The first end is checked before the last. With ends 6 and 3, tile 1_6 goes to
            // table[0], tile 3_4 goes to the last table tile, and tile 2_5 is skipped; on an empty
            // table the first tile is dropped at the origin.
            var end = table.Count == 0 ? null : v.SideValue1 == first || v.SideValue2 == first ? table[0] : v.SideValue1 == last || v.SideValue2 == last ? table[table.Count - 1] : null;
            if (table.Count > 0 && end == null) continue;
            var at = end == null ? Vector3.zero : end.transform.position;
            seen?.AddRange(Run($"drag {tile.name} {at.x} {at.z}").Split('\n'));
            return true;
        }
        return false;
    }
}
