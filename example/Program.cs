// The host: starts the player at MenuScene, reads commands from standard input, runs the frames and prints
// the texts that changed after each command. Settings: see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameSparks.Core;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Each command that acts on the game is followed by this many seconds of frames, and so is the
    /// first scene load before the opening screen is printed.
    /// </summary>
    const float SecondsPerCommand = 2;

    public static void Main()
    {
        // Numbers in commands ("wait 1.5", "tap 2.5 -3") and the positions Look prints use a dot
        // whatever the machine's locale is, because float.Parse and the "0.#" formats follow the
        // current culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Runtime.SceneBuilder = SceneBuilder.Build;
        Runtime.LoadScene("MenuScene");
        Runtime.Frames(SecondsPerCommand);
        Console.WriteLine(Look());
        string line;
        // Reading stops at end of input or as soon as the game asks to quit, even with lines still
        // unread.
        while (!Runtime.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string answer;
            // A bad command, such as a missing word or a number that does not parse, becomes an
            // error line instead of ending the host. The inner exception is shown because a method
            // run by "call" through reflection has its own exception wrapped in a
            // TargetInvocationException.
            try { answer = Run(line.Trim()); }
            catch (Exception e) { answer = "error: " + (e.InnerException ?? e).Message; }
            // Command answers "quit" without running any frames, so Run returns exactly "quit"
            // with no text changes joined to it.
            if (answer == "quit") break;
            // A command that changed no text and gave no answer prints nothing.
            if (answer.Length > 0) Console.WriteLine(answer);
        }
        // Ending the session here also drops any quick-match search this player still has open.
        GS.Disconnect();
    }

    /// <summary>
    /// Lines collected during one Run, in the order the frames produced them.
    /// </summary>
    static List<string> changes;
    /// <summary>
    /// Texts as of the last frame; each frame compares against it and then replaces it.
    /// </summary>
    static Dictionary<string, string> shown;

    /// <summary>Runs one command and the frames after it; returns its answer and every text change, in order.</summary>
    public static string Run(string line)
    {
        changes = new List<string>();
        // The baseline is taken before the command acts, so whatever the command itself changes is
        // reported after its first frame.
        shown = Texts();
        var answer = Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The command's own answer, for example "no button X", comes first, ahead of any text
        // changes.
        if (answer != null) changes.Insert(0, answer);
        return string.Join(Environment.NewLine, changes);
    }

    static void Frame()
    {
        Runtime.Frame();
        var now = Texts();
        // Only new or changed texts are reported; a text that disappears gives no line. For
        // example, with shown {Score: "0"} and now {Score: "5", Title: "Menu"}, this adds "Score:
        // 5" and "Title: Menu".
        changes.AddRange(now.Where(t => !shown.TryGetValue(t.Key, out var old) || old != t.Value).Select(t => $"{t.Key}: {t.Value}"));
        shown = now;
    }

    static void Frames(float seconds)
    {
        // The loop runs ceil(seconds / FrameTime) frames. With a frame time of 0.5, "wait 1.2"
        // runs 3 frames (i = 0, 1, 2 < 2.4) and 2 seconds run 4 frames.
        for (var i = 0; i < seconds / Runtime.FrameTime; i++) Frame();
    }

    static string Command(string[] words)
    {
        // A blank line gives no answer and runs no frames.
        if (words.Length == 0) return null;
        switch (words[0])
        {
            case "look": return Look();
            case "quit": return "quit";
            // "wait" runs only the seconds it names; the early return skips the usual frames after
            // a command.
            case "wait": Frames(float.Parse(words[1])); return null;
            case "call":
                // The first object in Runtime.All order that has a MenuController or GameLogic
                // with a public method of that name taking no parameters is chosen; on one object,
                // the MenuController is tried before the GameLogic.
                var target = Runtime.All().SelectMany(go => new Component[] { go.GetComponent<MenuController>(), go.GetComponent<GameLogic>() })
                    .FirstOrDefault(c => c != null && c.GetType().GetMethod(words[1], Type.EmptyTypes) != null);
                if (target == null) return "no button calls " + words[1];
                target.GetType().GetMethod(words[1], Type.EmptyTypes).Invoke(target, null);
                break;
            case "press":
                var button = Find(words[1])?.GetComponent<Button>();
                if (button == null) return "no button " + words[1];
                // A disabled button is refused, as a real click on it would be.
                if (!button.interactable) return words[1] + " is disabled";
                button.onClick.Invoke();
                break;
            case "type":
                var input = Find(words[1])?.GetComponent<InputField>();
                if (input == null) return "no input " + words[1];
                // The text is every word after the name, joined by single spaces; runs of spaces
                // in the input collapse because empty entries were removed when splitting.
                input.text = string.Join(" ", words.Skip(2));
                break;
            case "toggle":
                var toggle = Find(words[1])?.GetComponent<Toggle>();
                if (toggle == null) return "no toggle " + words[1];
                // Only "on" turns the toggle on; "off", any other word, or no word turns it off.
                toggle.isOn = words.Length > 2 && words[2] == "on";
                toggle.onValueChanged.Invoke();
                break;
            case "tap":
            case "drag":
                // Without a main camera there is no table to tap on, and screen positions cannot
                // be worked out.
                var camera = Camera.main;
                if (camera == null) return "no table here";
                // "tap X Z" (exactly three words) gives a point on the table. "tap TILE" and "drag
                // TILE X Z" start from the named tile's position, which is null when no tile has
                // that name.
                var from = words.Length == 3 && words[0] == "tap" ? Point(words[1], words[2]) : Tile(words[1])?.transform.position;
                if (from == null) return "no tile " + words[1];
                var to = words[0] == "drag" ? Point(words[2], words[3]) : from.Value;
                // A press and a release are each one frame, with a move frame between them for a
                // drag. A tap is therefore two frames and a drag three, followed by the usual
                // SecondsPerCommand frames.
                Mouse(camera, from.Value, true, false);
                if (words[0] == "drag") Mouse(camera, to, false, false);
                Mouse(camera, to, false, true);
                break;
            default:
                return "commands: look, call METHOD, press NAME, type NAME TEXT, toggle NAME on|off, tap TILE | tap X Z, drag TILE X Z, wait SECONDS, quit";
        }
        Frames(SecondsPerCommand);
        return null;
    }

    /// <summary>
    /// The point's height is always 0; only X and Z come from the command.
    /// </summary>
    static Vector3 Point(string x, string z) => new Vector3(float.Parse(x), 0, float.Parse(z));

    static void Mouse(Camera camera, Vector3 point, bool down, bool up)
    {
        Input.SetMouse(camera.WorldToScreenPoint(point), down, up);
        Frame();
    }

    static GameObject Find(string name) => GameObject.Find(name);

    /// <summary>
    /// The game's logic component, or null where no object carries one.
    /// </summary>
    static GameLogic Game => Runtime.All().Select(go => go.GetComponent<GameLogic>()).FirstOrDefault(g => g != null);

    /// <summary>
    /// Reads one of GameLogic's private tile lists by its field name, so the names used here must
    /// match that class's fields.
    /// </summary>
    static List<GameObject> Tiles(string field) => (List<GameObject>)typeof(GameLogic).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);

    /// <summary>A tile by name: mine or the boneyard's first, as a name may also stand on a tile left over from an earlier round.</summary>
    static GameObject Tile(string name) => Tiles("myTiles").Concat(Tiles("tiles")).FirstOrDefault(t => t.name == name) ?? Find(name);

    /// <summary>Every active text, by its object's name (a label by its owner's).</summary>
    public static Dictionary<string, string> Texts()
    {
        var texts = new Dictionary<string, string>();
        foreach (var go in Runtime.All().Where(go => go.activeInHierarchy))
        {
            var text = go.GetComponent<Text>();
            // Tiles' own texts are left out; Look lists the tiles separately.
            if (text == null || go.GetComponent<TileBehaviour>() != null) continue;
            // A child called "Text" is reported under its parent's name. For example, a button
            // "Start" whose label object is "Text" gives the key "Start". When two objects share a
            // name, the later one overwrites the earlier.
            var name = go.name == "Text" && go.transform.parent != null ? go.transform.parent.name : go.name;
            texts[name] = text.text;
        }
        return texts;
    }

    /// <summary>The screen: active panels, texts, toggles, inputs, buttons, and the tiles.</summary>
    public static string Look()
    {
        var lines = new List<string> { "scene: " + Runtime.ActiveScene };
        // Roots are walked in Runtime.All order; Describe decides which of them and their children
        // print.
        foreach (var root in Runtime.All().Where(go => go.transform.parent == null)) Describe(root, 0, lines);
        if (Game != null)
        {
            // For example, "T7 [3|5] at (2 -1.5)": the tile's two side values and its X and Z
            // position.
            string Show(GameObject t) => $"{t.name} [{t.GetComponent<TileBehaviour>().SideValue1}|{t.GetComponent<TileBehaviour>().SideValue2}] at {Place(t)}";
            lines.Add("my tiles: " + string.Join(", ", Tiles("myTiles").Select(Show)));
            lines.Add("table: " + string.Join(", ", Tiles("tableTiles").Select(Show)));
            lines.Add($"opponent: {Tiles("opponentTiles").Count} tiles");
            // The count covers the whole boneyard, but only tiles with X above -31 get a position
            // listed.
            lines.Add($"boneyard: {Tiles("tiles").Count} tiles at " + string.Join(" ", Tiles("tiles").Where(t => t.transform.position.x > -31).Select(Place)));
        }
        return string.Join(Environment.NewLine, lines);
    }

    static string Place(GameObject tile) => $"({tile.transform.position.x:0.#} {tile.transform.position.z:0.#})";

    static void Describe(GameObject go, int depth, List<string> lines)
    {
        // An inactive object is skipped along with all of its children, as are tiles and "table",
        // which the tile lines cover.
        if (!go.activeSelf || go.GetComponent<TileBehaviour>() != null || go.name == "table") return;
        var indent = new string(' ', depth * 2);
        // The first Text in the object or its children serves as the label of a button or toggle.
        var label = go.GetComponentInChildren<Text>()?.text;
        string line = null;
        if (go.GetComponent<Button>() is Button button) line = $"[{go.name}] {label}" + (button.interactable ? "" : " (disabled)");
        else if (go.GetComponent<Toggle>() is Toggle toggle) line = $"{go.name} [{(toggle.isOn ? "on" : "off")}] {label}";
        else if (go.GetComponent<InputField>() is InputField input) line = $"{go.name} = \"{input.text}\"";
        else if (go.GetComponent<Text>() is Text text) line = text.text.Length > 0 ? $"{go.name}: {text.text.Replace("\r\n", " / ").Replace("\n", " / ")}" : null;
        else if (go.GetComponent<Image>() is Image image) line = $"{go.name} ({image.color})";
        else if (go.transform.parent != null && go.GetComponent<Camera>() == null && go.GetComponent<ToggleGroup>() == null) line = go.name + ":";
        // Only the first matching kind gives a line. A Text with no text, a root, a camera and a
        // toggle group give no line of their own, but their children are still visited.
        if (line != null) lines.Add(indent + line);
        // The children of buttons and toggles are not listed, because their label is already in
        // the line.
        if (go.GetComponent<Button>() != null || go.GetComponent<Toggle>() != null) return;
        // Children are indented one step deeper only when this object printed a line, so objects
        // without a line do not add indentation.
        for (var i = 0; i < go.transform.childCount; i++) Describe(go.transform.GetChild(i).gameObject, depth + (line != null ? 1 : 0), lines);
    }
}
