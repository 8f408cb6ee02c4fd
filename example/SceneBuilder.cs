// The Unity player's part: builds MenuScene and GameScene in code as their scene files would, by reflection
// over the public fields of the scene's scripts (an object named after each field), plus what the code looks up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameSparks.Core;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Every table here is keyed by a public field name of the scripts being wired, so one set of
/// tables serves both the menu and the game scene, and an entry whose name no script declares is
/// never used.
/// </summary>
public static class SceneBuilder
{
    // where a field's object sits (its panel), when not at the scene's root
    static readonly Dictionary<string, string> parents = new Dictionary<string, string>
    {
        ["double6Draw"] = "optionsPanel", ["double6Block"] = "optionsPanel", ["double9Block"] = "optionsPanel",
        ["score50"] = "optionsPanel", ["score100"] = "optionsPanel", ["score150"] = "optionsPanel",
        ["score2of3"] = "optionsPanel", ["score3of5"] = "optionsPanel", ["score4of7"] = "optionsPanel",
        ["standByText"] = "standByPanel", ["claimButton"] = "storePanel",
        ["myNameText"] = "quickMatchPanel", ["oppenentNameText"] = "quickMatchPanel", ["myCoinsText"] = "quickMatchPanel",
        ["opponentAvatarIcon"] = "quickMatchPanel", ["spinner"] = "quickMatchPanel",
        ["friendEmailInput"] = "findFriendPanel", ["friendDisplayNameText"] = "findFriendPanel", ["friendPresence"] = "findFriendPanel",
        ["friendPicture"] = "findFriendPanel", ["addFriendButton"] = "findFriendPanel",
        ["loginCloseButton"] = "loginPanel", ["loginAsGuestButton"] = "loginPanel", ["loginWithEmailButton"] = "loginPanel",
        ["loginWithFacebookButton"] = "loginPanel", ["offlineButton"] = "loginPanel",
        ["guestDisplayNameInput"] = "guestLoginPanel", ["emailLoginInput"] = "emailLoginPanel", ["passwordLoginInput"] = "emailLoginPanel",
        ["registerDisplayNameInput"] = "registerPanel", ["emailRegisterInput"] = "registerPanel", ["passwordRegisterInput"] = "registerPanel",
        ["step1Panel"] = "howToPlayPanel", ["step2Panel"] = "howToPlayPanel", ["step3Panel"] = "howToPlayPanel",
        ["modalText"] = "modalDialog", ["yesButton"] = "modalDialog", ["noButton"] = "modalDialog", ["okButton"] = "modalDialog",
        ["cancelButton"] = "modalDialog", ["shareButton"] = "modalDialog", ["soundToggle"] = "menuPanel",
    };

    // a button's or toggle's label, and the controller method its click calls
    static readonly Dictionary<string, (string label, string method)> wiring = new Dictionary<string, (string, string)>
    {
        // A null method, or a name that is not a public method of the wired script, leaves the
        // control with its label and no click listener, as for the Yes, No, OK and Cancel buttons
        // here.
        ["loginAsGuestButton"] = ("Login As Guest", "OnOpenLoginAsGuest"), ["loginWithEmailButton"] = ("Login with Email", "OnOpenLoginWithEmail"),
        ["loginWithFacebookButton"] = ("Login with Facebook", "OnLoginWithFacebook"), ["offlineButton"] = ("Practice Offline", "OnPracticeOffline"),
        ["loginCloseButton"] = ("Cancel", "OnCloseLogins"), ["addFriendButton"] = ("Add Friend", "OnAddFriend"),
        ["claimButton"] = ("Claim", "ClaimRewardCoins"), ["userStatusButton"] = ("Offline", "ChangeUserLogin"),
        ["yesButton"] = ("Yes", null), ["noButton"] = ("No", null), ["okButton"] = ("OK", null), ["cancelButton"] = ("Cancel", null),
        ["shareButton"] = ("Share", "OnShareClick"), ["soundToggle"] = ("Sound", "OnSoundClick"), ["cameraButton"] = ("", "OnCameraChange"),
        ["double6Draw"] = ("Draw", null), ["double6Block"] = ("Block", null), ["double9Block"] = ("Block", null),
    };

    /// <summary>
    /// GameObject fields named here are created active; every other GameObject field that Wire
    /// creates starts inactive, as a hidden panel.
    /// </summary>
    static readonly string[] startActive = { "tileHighlight", "friendsList" };

    // the labels each how-to-play step shows, by their dictionary keys
    static readonly Dictionary<string, string[]> stepLabels = new Dictionary<string, string[]>
    {
        ["step1Panel"] = new[] { "GameScreenTip", "MenuTip", "ScoreTip", "ToWinTip", "StatusTip", "CameraTip" },
        ["step2Panel"] = new[] { "Reordering Tiles", "ReorderTip" },
        ["step3Panel"] = new[] { "Game Rules", "RulesTip" },
    };

    /// <summary>
    /// Any scene name other than MenuScene builds the game scene.
    /// </summary>
    public static void Build(string scene)
    {
        if (scene == "MenuScene") BuildMenu();
        else BuildGame();
    }

    static void BuildMenu()
    {
        // The managers object is kept across scene loads by DontDestroyOnLoad, and this block is
        // skipped whenever ChallengeManager.instance is set, so later menu builds reuse the first
        // set of managers.
        if (ChallengeManager.instance == null)
        {
            var managers = new GameObject("Managers");
            // The object stays inactive while components are added and wired, so Unity runs their
            // Awake only on activation, after every public field has an object.
            managers.SetActive(false);
            Object.DontDestroyOnLoad(managers);
            foreach (var type in new[] { typeof(AccountController), typeof(CoinManager), typeof(UserManager), typeof(DeviceManager), typeof(FacebookManager), typeof(GSPump) })
                managers.AddComponent(type);
            // kept receives the objects made for ChallengeManager's fields; it must end up holding
            // notificationCircle, or the lookup below throws KeyNotFoundException.
            var kept = new Dictionary<string, GameObject>();
            Wire(managers.AddComponent<ChallengeManager>(), managers.transform, kept);
            kept["notificationCircle"].AddComponent<Image>();
            managers.SetActive(true);
        }
        var root = new GameObject("MenuScene");
        root.SetActive(false);
        root.AddComponent<StoreController>();
        // made is shared by the MenuController and FriendManager wiring, so FriendManager's fields
        // can sit under panels made for the menu and can be looked up by name afterwards.
        var made = new Dictionary<string, GameObject>();
        var menu = root.AddComponent<MenuController>();
        Wire(menu, root.transform, made);
        // Each key used here must be a field the menu's scripts declared, or the indexer throws;
        // the component goes on the object Wire made for that field.
        made["storePanel"].AddComponent<AdsBehaviour>();
        made["menuPanel"].AddComponent<SlideBehaviour>();
        made["spinner"].AddComponent<SpinnerBehaviour>();
        made["claimButton"].AddComponent<Animator>();
        made["notificationCircle"].AddComponent<Image>();
        // Each step panel gets one Text child per key, named after the key and showing the key
        // until it is translated; step1Panel, for example, gets six.
        foreach (var step in stepLabels)
            foreach (var key in step.Value) Label(made[step.Key], key, key);
        // Toggles in one ToggleGroup exclude each other, so one option from each set is on at a
        // time; every name must be a Toggle field already in made.
        Group(made, "double6Draw", "double6Block", "double9Block");
        Group(made, "score50", "score100", "score150", "score2of3", "score3of5", "score4of7");
        // FriendManager's fields go under friendsPanel, which must already be in made; friendsList
        // has no parents entry, so it lands directly there, and it is created active because
        // startActive names it.
        Wire(root.AddComponent<FriendManager>(), made["friendsPanel"].transform, made);
        // Activating the root wakes every script on it and under it together.
        root.SetActive(true);
    }

    static void BuildGame()
    {
        var root = new GameObject("GameScene");
        root.SetActive(false);
        root.AddComponent<AudioSource>();
        var made = new Dictionary<string, GameObject>();
        var game = root.AddComponent<GameLogic>();
        game.prefabTile = Runtime.Prefab("tile");
        // A box 1 wide, 2 high and 0.5 deep is what raycasts against a tile test.
        game.prefabTile.AddComponent<BoxCollider>().size = new Vector3(1, 2, 0.5f);
        game.prefabTile.AddComponent<Rigidbody>();
        game.prefabTile.AddComponent<TileBehaviour>();
        // Ten side prefabs, side0 to side9, held at indices 0 to 9.
        game.prefabSides = Enumerable.Range(0, 10).Select(i => Runtime.Prefab("side" + i)).ToArray();
        game.tableObject = new GameObject("table");
        game.tableObject.transform.parent = root.transform;
        // Two holders under the table at height 3: tileholder at z -12, and tileholderfront one
        // unit further along negative z at -13.
        foreach (var name in new[] { "tileholder", "tileholderfront" })
        {
            var holder = new GameObject(name);
            holder.transform.parent = game.tableObject.transform;
            holder.transform.position = new Vector3(0, 3, name == "tileholder" ? -12 : -13);
        }
        // prefabTile, prefabSides and tableObject are already set, so Wire skips them and makes
        // objects only for the game's other fields.
        Wire(game, root.transform, made);
        made["modalDialog"].AddComponent<Image>();
        made["menuPanel"].AddComponent<SlideBehaviour>();
        foreach (var name in new[] { "yesButton", "noButton", "okButton", "cancelButton" })
            made[name].AddComponent<RectTransform>();
        // Both objects are switched off before the scene wakes, whatever Wire set.
        made["shareButton"].SetActive(false);
        made["fireworks"].SetActive(false);
        root.SetActive(true);
    }

    /// <summary>An object named after each unset public field, with the component its type asks for.</summary>
    static void Wire(Component script, Transform root, Dictionary<string, GameObject> made)
    {
        // GameObject fields come first so that panels exist in made before the components placed
        // in them. OrderBy is stable, so reflection order holds within each group, and a panel
        // nested in another panel goes under it only if its parent was made earlier; otherwise it
        // goes under root.
        var fields = script.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .OrderBy(f => f.FieldType == typeof(GameObject) ? 0 : 1).ToList();
        foreach (var field in fields)
        {
            var type = field.FieldType;
            // Fields that already hold a value are left alone, such as prefabTile set before the
            // call, and so are fields whose type is not a Unity Object, such as strings and lists.
            if (field.GetValue(script) != null || !typeof(Object).IsAssignableFrom(type)) continue;
            // A Unity Object that is neither a component nor a GameObject gets a bare instance
            // from its public parameterless constructor and no scene object; a type without such a
            // constructor makes Activator throw.
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                field.SetValue(script, Activator.CreateInstance(type));
                continue;
            }
            var go = new GameObject(field.Name);
            // A panel named in parents is used only when it is already in made; otherwise the
            // object sits directly under root.
            go.transform.parent = parents.TryGetValue(field.Name, out var parent) && made.ContainsKey(parent) ? made[parent].transform : root;
            // A later field of the same name, from this Wire call or a later one, replaces the
            // earlier entry.
            made[field.Name] = go;
            if (type == typeof(GameObject))
            {
                go.SetActive(startActive.Contains(field.Name));
                field.SetValue(script, go);
                continue;
            }
            var component = go.AddComponent(type);
            field.SetValue(script, component);
            // A field with no wiring entry gets the default tuple with both parts null, so a
            // Button or Toggle gets an empty label and no listener.
            wiring.TryGetValue(field.Name, out var wire);
            if (component is Button || component is Toggle) Label(go, wire.label ?? "");
            // GetMethod finds only public methods, by name. The listener invokes the method with
            // no arguments, so a method that takes parameters fails when it is clicked.
            var method = wire.method == null ? null : script.GetType().GetMethod(wire.method);
            if (method == null) continue;
            if (component is Button button) button.onClick.AddListener(() => method.Invoke(script, null));
            // The toggle's method runs on every change of value, whether it turns on or off.
            if (component is Toggle toggle) toggle.onValueChanged.AddListener(() => method.Invoke(script, null));
        }
    }

    /// <summary>A Text child, translated by a LangBehaviour when the dictionaries hold its key.</summary>
    static void Label(GameObject owner, string key, string name = "Text")
    {
        // name defaults to Text, the child name that buttons and toggles use; the step labels pass
        // their key instead.
        var label = new GameObject(name);
        label.transform.parent = owner.transform;
        label.AddComponent<Text>().text = key;
        if (LanguageManager.enlang.ContainsKey(key)) label.AddComponent<LangBehaviour>();
    }

    static void Group(Dictionary<string, GameObject> made, params string[] names)
    {
        // Each call makes its own group object inside optionsPanel, so the draw/block toggles and
        // the score toggles form separate groups.
        var group = new GameObject("group").AddComponent<ToggleGroup>();
        group.transform.parent = made["optionsPanel"].transform;
        // GetComponent returns null for an object without a Toggle, and setting group on that null
        // then throws.
        foreach (var name in names) made[name].GetComponent<Toggle>().group = group;
    }
}
