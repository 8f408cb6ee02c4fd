/*
 * Drives the main menu scene: it signs the player in, opens and closes the menu's panels, and
 * turns the option toggles into GameGlobal settings before loading "GameScene". Start either opens
 * the login dialog or starts an automatic login. Actions that need an account pass a follow-up to
 * ShowLogin, and OnLoginComplete runs it once the login succeeds. Waits are coroutines that poll
 * flags on the singleton managers (FacebookManager, FriendManager, ChallengeManager). Short
 * messages go through StartStandBy, and every such message shares the IsStandBy flag, so clearing
 * it ends whichever wait is showing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameSparks.Api.Responses;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MenuController : MonoBehaviour 
{
    public GameObject optionsPanel;
    public GameObject practicePanel;
    public GameObject storePanel; 
    public GameObject loginPanel; 
    public GameObject friendsPanel;
    public GameObject findFriendPanel;
    
    public GameObject howToPlayPanel;
    public GameObject step1Panel;
    public GameObject step2Panel;
    public GameObject step3Panel;
    public GameObject menuPanel;
    public GameObject quickMatchPanel;
    public GameObject standByPanel;
    public GameObject guestLoginPanel;
    public GameObject emailLoginPanel;
    public GameObject registerPanel;
    public GameObject invitePanel;
    public GameObject spinner;

    public Toggle double6Draw;
    public Toggle double6Block;
    public Toggle double9Block;
    public Toggle score50;
    public Toggle score100;
    public Toggle score150;
    public Toggle score2of3;
    public Toggle score3of5;
    public Toggle score4of7;
    public Text standByText;
    public Text coinsText;
    public Text myNameText;
    public Text oppenentNameText;
    public Text myCoinsText;
    public Text friendDisplayNameText;
    public Image friendPresence;
    public Image friendPicture;

    public Button claimButton;
    public Button userStatusButton;
    public Button loginCloseButton;
    public Button loginAsGuestButton;
    public Button loginWithEmailButton;
    public Button loginWithFacebookButton;
    public Button offlineButton;
    public Button addFriendButton;

    public InputField guestDisplayNameInput;
    public InputField registerDisplayNameInput;
    public InputField emailLoginInput;
    public InputField passwordLoginInput;
    public InputField emailRegisterInput;
    public InputField passwordRegisterInput;
    public InputField friendEmailInput;
    public Image userStatusIcon;
    public Image opponentAvatarIcon;
    public GameObject notificationCircle;
    
    /// <summary>
    /// Coins a quick match costs to enter and bets: checked in ShowQuickMatch and written to
    /// GameGlobal.BidAmount.
    /// </summary>
    const int _quickMatchEntry = 5;
    /// <summary>
    /// Quick matches are scored in rounds (ScoreMode ROUND), so 2 here is the same value the "2/3"
    /// option sets.
    /// </summary>
    const int _quickMatchMaxScore = 2;

    /// <summary>
    /// Follow-up stored by ShowLogin; only a successful OnLoginComplete runs it and then clears it.
    /// </summary>
    private Action afterLoginCallback;
    /// <summary>
    /// Shared by every running StartStandBy coroutine; setting it false ends all of their waits at
    /// once.
    /// </summary>
    private bool IsStandBy;
    private bool quickMatchStarted;
    private bool  quickMatchError;
    private bool matchResponseReceived;
    /// <summary>
    /// Empty means no friend has been found yet; OnAddFriend sends a request only when
    /// FriendFoundCallback has filled it.
    /// </summary>
    private string friendPlayerId = string.Empty;
    /// <summary>
    /// Page of the how-to-play panel, 1 to 3; moving past either end closes the panel.
    /// </summary>
    private int currentStep = 1;
    
    private void Start()
    {
        coinsText.text = "¢ " + CoinManager.Instance.Coins;
        // ChallengeManager gets this scene's badge object so it can show or hide it when
        // challenges arrive.
        ChallengeManager.instance.notificationCircle = notificationCircle;
        
        // An offline user is shown the login choices; any other saved account type is signed in
        // again without asking.
        if (AccountController.Instance.UserType == AccountController.UserTypes.Offline)
        {
            StartLoginDialog();
        }
        else
        {
            StartCoroutine(StartAutoLogin());
        }

        // Rewarded-ad results come back through these two handlers, which end or replace the
        // "please wait" message started by ClaimRewardCoins.
        storePanel.GetComponent<AdsBehaviour>().RegisterLoadCallbacks(OnRewaredVideo, OnRewaredVideoFailed);

        try
        {
            // If store setup fails, the error is only logged so the menu still starts.
            StoreController.Instance.Init();
        }
        catch(Exception exception)
        {
            Debug.LogError(exception.Message);
        }
    }

    /// <summary>
    /// Polls for the backend up to 10 times at 0.5 s, so it gives up after about 5 seconds. If the
    /// backend is still unavailable, no login is tried and the status button keeps its current
    /// state.
    /// </summary>
    private IEnumerator StartAutoLogin()
    {
        var count = 0;
        while (!AccountController.Instance.gsAvailable && count < 10)
        {
            count++;
            yield return new WaitForSeconds(.5f);
        }

        if (AccountController.Instance.gsAvailable)
        {
            // Logs in again with the saved credentials for the saved account type; a Facebook
            // account goes through the full Facebook flow instead.
            if (AccountController.Instance.UserType == AccountController.UserTypes.Guest)
                AccountController.Instance.LoginAsGuest(AccountController.Instance.UserName, OnLoginComplete);
            else if (AccountController.Instance.UserType == AccountController.UserTypes.Email)
                AccountController.Instance.LoginWithEmail(AccountController.Instance.UserId,
                    AccountController.Instance.Password, OnLoginComplete);
            else if (AccountController.Instance.UserType == AccountController.UserTypes.Facebook)
            {
                OnLoginWithFacebook();
            }
        }
    }

    private void Update()
    {
        // CoinManager raises a flag instead of calling back; it is cleared here so the label is
        // rewritten once per change and not every frame.
        if (CoinManager.Instance.CoinUpdated)
        {
            coinsText.text = "¢ : " + CoinManager.Instance.Coins;
            CoinManager.Instance.CoinUpdated = false;
        }
    }
    
    /// <summary>
    /// Opens the account dialog and remembers what to do after a successful login, as
    /// OnQuickMatchClick and OnStoreClick do.
    /// </summary>
    private void ShowLogin(Action callback)
    {
        afterLoginCallback = callback;
        ChangeUserLogin();
    }

    #region Login region

    /// <summary>
    /// Receives the result of every login or register call. A null user means no connection and an
    /// error flag means a rejected login; both switch the user to Offline. In every case it
    /// refreshes the status button and hides the login panel.
    /// </summary>
    private void OnLoginComplete(UserAccount user)
    {
        if (user != null)
        {
            if (user.error)
            {
                StartCoroutine(StartStandBy("Error logging in", 3));
                AccountController.Instance.UserType = AccountController.UserTypes.Offline;
            }
            else
            {
                // A device registration failure is only logged, so it does not undo a login that
                // succeeded.
                try
                {
                    DeviceManager.Instance.RegisterDevice();
                }
                catch (Exception exception)
                {
                    Debug.Log(exception.Message);
                }

                coinsText.text = "¢ " + CoinManager.Instance.Coins;
                ChallengeManager.instance.ShowNotification();

                // Runs the action deferred by ShowLogin, for example ShowQuickMatch, now that the
                // user is online.
                if (afterLoginCallback != null)
                    afterLoginCallback();
                afterLoginCallback = null;
            }
        }
        else
        {
            StartCoroutine(StartStandBy("Cannot connect to the internet", 3));
            AccountController.Instance.UserType = AccountController.UserTypes.Offline;
        }

        SetUserStatus();
        loginPanel.SetActive(false);
    }

    /// <summary>
    /// Grey icon and "Offline" for offline users; otherwise a green icon and the account's user
    /// name.
    /// </summary>
    private void SetUserStatus()
    {
        if (AccountController.Instance.UserType == AccountController.UserTypes.Offline)
        {
            userStatusIcon.color = Color.grey;
            userStatusButton.gameObject.GetComponentInChildren<Text>().text = "Offline";
        }
        else
        {
            userStatusIcon.color = Color.green;
            userStatusButton.gameObject.GetComponentInChildren<Text>().text = AccountController.Instance.UserName;
        }
    }

    /// <summary>
    /// A saved id with the "Guest_" prefix is reused with its stored name, so the name prompt only
    /// opens when there is no guest account yet.
    /// </summary>
    public void OnOpenLoginAsGuest()
    {
        if (AccountController.Instance.UserId.StartsWith("Guest_"))
            AccountController.Instance.LoginAsGuest(AccountController.Instance.UserName, OnLoginComplete);
        else
            guestLoginPanel.SetActive(true);
    }

    public void OnCloseCreateGuestLogin()
    {
        guestLoginPanel.SetActive(false);
    }

    public void OnCreateGuestLogin()
    {
        AccountController.Instance.LoginAsGuest(guestDisplayNameInput.text, OnLoginComplete);
        guestLoginPanel.SetActive(false);
    }

    /// <summary>
    /// Fills the form with the saved credentials only when the saved id contains "@", taken here as
    /// an email account; otherwise the fields are cleared.
    /// </summary>
    public void OnOpenLoginWithEmail()
    {
        if (AccountController.Instance.UserId.Contains("@"))
        {
            emailLoginInput.text = AccountController.Instance.UserId;
            passwordLoginInput.text = AccountController.Instance.Password;
        }
        else
        {
            emailLoginInput.text = string.Empty;
            passwordLoginInput.text = string.Empty;
        }

        emailLoginPanel.SetActive(true);
    }

    public void OnLoginWithEmail()
    {
        AccountController.Instance.LoginWithEmail(emailLoginInput.text, passwordLoginInput.text, OnLoginComplete);
        emailLoginPanel.SetActive(false);
    }

    public void OnCloseLoginWithEmail()
    {
        emailLoginPanel.SetActive(false);
    }

    public void OnOpenRegisterWithEmail()
    {
        registerPanel.SetActive(true);
        emailLoginPanel.SetActive(false);
    }

    public void OnCloseRegisterWithEmail()
    {
        registerPanel.SetActive(false);
    }

    public void OnRegister()
    {
        // The fourth argument is always an empty string; the result goes to OnLoginComplete like a
        // login.
        AccountController.Instance.RegisterWithEmail(emailRegisterInput.text, passwordRegisterInput.text, registerDisplayNameInput.text, string.Empty, OnLoginComplete);
        registerPanel.SetActive(false);
    }

    public void OnLoginWithFacebook()
    {
        // The 3-second "please wait" runs alongside the login coroutine and does not wait for it.
        loginPanel.SetActive(false);
        StartCoroutine(StartStandBy("please wait", 3));
        StartCoroutine(FacebookLogin());
    }

    /// <summary>
    /// Both loops wait with no time limit. The error flag is checked only after IsLoggedIn turns
    /// true, and then the Facebook access token is exchanged for an account login.
    /// </summary>
    private IEnumerator FacebookLogin()
    {
        while (!FacebookManager.Instance.IsInitialized)
            yield return null;

        FacebookManager.Instance.Login();

        while (!FacebookManager.Instance.IsLoggedIn)
            yield return null;

        if (FacebookManager.Instance.IsLoggedInError)
        {
            StartCoroutine(StartStandBy("Error logging in", 3));
        }
        else
        {
            AccountController.Instance.LoginWithFacebook(FacebookManager.Instance.GetAccessToken(), OnLoginComplete);
        }
    }
    
    public void OnCloseLogins()
    {
        loginPanel.SetActive(false);
    }

    /// <summary>
    /// The saved id decides which login buttons are enabled: an empty id or a "Guest_" id enables
    /// all three, an id containing "@" enables only email, and any other id enables only Facebook.
    /// </summary>
    public void StartLoginDialog()
    {
        if (AccountController.Instance.UserId == string.Empty || AccountController.Instance.UserId.StartsWith("Guest_"))
        {
            loginAsGuestButton.interactable = true;
            loginWithEmailButton.interactable = true;
            loginWithFacebookButton.interactable = true;
        }
        else if (AccountController.Instance.UserId.Contains("@"))
        {
            loginAsGuestButton.interactable = false;
            loginWithEmailButton.interactable = true;
            loginWithFacebookButton.interactable = false;
        }
        else
        {
            loginAsGuestButton.interactable = false;
            loginWithEmailButton.interactable = false;
            loginWithFacebookButton.interactable = true;
        }
        
        loginPanel.SetActive(true);
    }

    /// <summary>
    /// Same rules as StartLoginDialog while offline, but the offline button is disabled because the
    /// user is already offline. A guest can still move to email or Facebook. Any other signed-in
    /// type can only go offline. The close button is shown so the dialog can be dismissed without
    /// changing account.
    /// </summary>
    public void ChangeUserLogin()
    {
        if (AccountController.Instance.UserType == AccountController.UserTypes.Offline)
        {
            offlineButton.interactable = false;
            
            if (AccountController.Instance.UserId == string.Empty ||
                AccountController.Instance.UserId.StartsWith("Guest_"))
            {
                loginAsGuestButton.interactable = true;
                loginWithEmailButton.interactable = true;
                loginWithFacebookButton.interactable = true;
            }
            else if (AccountController.Instance.UserId.Contains("@"))
            {
                loginAsGuestButton.interactable = false;
                loginWithEmailButton.interactable = true;
                loginWithFacebookButton.interactable = false;
            }
            else
            {
                loginAsGuestButton.interactable = false;
                loginWithEmailButton.interactable = false;
                loginWithFacebookButton.interactable = true;
            }
        }
        else if (AccountController.Instance.UserType == AccountController.UserTypes.Guest)
        {
            offlineButton.interactable = true;
            
            loginAsGuestButton.interactable = false;
            loginWithEmailButton.interactable = true;
            loginWithFacebookButton.interactable = true;
        }
        else
        {
            offlineButton.interactable = true;
            
            loginAsGuestButton.interactable = false;
            loginWithEmailButton.interactable = false;
            loginWithFacebookButton.interactable = false;
        }
        
        loginCloseButton.gameObject.SetActive(true);
        
        loginPanel.SetActive(true);
    }

    /// <summary>
    /// Signs out of an online account but marks the user Offline at once, without waiting for
    /// OnSignOutCallback. The claim-coins button and its animation are turned off because rewards
    /// need an account.
    /// </summary>
    public void OnPracticeOffline()
    {
        loginPanel.SetActive(false);
        if (AccountController.Instance.UserType != AccountController.UserTypes.Offline)
        {
            AccountController.Instance.LogOff(OnSignOutCallback);
        }

        claimButton.interactable = false;
        claimButton.GetComponent<Animator>().enabled = false;
        AccountController.Instance.UserType = AccountController.UserTypes.Offline;
        SetUserStatus();
    }
    
    #endregion

    #region StandBy Region
    /// <summary>
    /// Shows a message for a number of seconds, or until IsStandBy is cleared. The message is
    /// passed through LanguageManager.GetString, so callers pass keys such as "please wait". With
    /// seconds = 3 the loop waits in 0.1 s steps, about 30 of them, and stops early once IsStandBy
    /// goes false. When seconds is 0 or less, it waits only for IsStandBy to be cleared. It then
    /// hides the panel, clears the flag and runs the optional callback.
    /// </summary>
    private IEnumerator StartStandBy(string message, int seconds, Action callback = null)
    {
        IsStandBy = true;
        standByText.text = LanguageManager.Instance.GetString(message);
        standByPanel.SetActive(true);

        // Waits for the end of the frame, which gives code that runs right after the start, such
        // as ShowFriends calling StopStandBy, a chance to clear the flag before the timed wait
        // begins.
        yield return new WaitForEndOfFrame();

        if (seconds > 0 && IsStandBy)
            for (var waited = 0f; IsStandBy && waited < seconds; waited += .1f)
                yield return new WaitForSeconds(.1f);
        else
        {
            while (IsStandBy)
                yield return null;
        }

        // Because the flag and panel are shared, the first message to finish also hides the panel
        // and ends any other message still waiting.
        standByPanel.SetActive(false);
        IsStandBy = false;

        if (callback != null)
            callback();
    }

    /// <summary>
    /// Ends the current message early; the coroutine notices on its next step and hides the panel.
    /// </summary>
    private void StopStandBy()
    {
        IsStandBy = false;
    }
    #endregion

    public void OnInviteSMSFriends()
    {
        invitePanel.SetActive(false);
        DeviceManager.Instance.SendInvite();
    }
    
    public void OnShowInviteFriends()
    {
        invitePanel.SetActive(true);
    }
    
    public void OnCloseInviteFriends()
    {
        invitePanel.SetActive(false);
    }

    public void OnInviteFBFriends()
    {
        invitePanel.SetActive(false);
        StartCoroutine(ShowInviteFriends());
    }

    /// <summary>
    /// Uses the same Facebook login wait as FacebookLogin, but opens the invite dialog only if the
    /// login did not report an error.
    /// </summary>
    private IEnumerator ShowInviteFriends()
    {
        while (!FacebookManager.Instance.IsInitialized)
            yield return null;

        FacebookManager.Instance.Login();

        while (!FacebookManager.Instance.IsLoggedIn)
            yield return null;

        if (!FacebookManager.Instance.IsLoggedInError)
        {
            FacebookManager.Instance.Invite();
        }
    }

    public void OnNotificationsClick()
    {
        ChallengeManager.instance.OpenChallenges();
    }

    #region Game Menu Callbacks

    /// <summary>
    /// Restores the last saved options. Missing keys fall back to double 6, 50 points, one player,
    /// beginner and draw mode. The three enums are stored as 0 for the first value and 1 for the
    /// second.
    /// </summary>
    private void LoadGameGlobalPrefs()
    {
        GameGlobal.MaxDouble = PlayerPrefs.GetInt("MaxDouble", 6);
        GameGlobal.MaxScore = PlayerPrefs.GetInt("MaxScore", 50);
        GameGlobal.NumberOfPlayers = PlayerPrefs.GetInt("NumberOfPlayers", 1);
        GameGlobal.CPULevel = (PlayerPrefs.GetInt("CPULevel", 0) == 0) ? GameGlobal.CPULevels.BEGINNER : GameGlobal.CPULevels.ADVANCE;
        GameGlobal.GameMode = (PlayerPrefs.GetInt("GameMode", 0) == 0) ? GameGlobal.GameModes.DRAW : GameGlobal.GameModes.BLOCK;
        GameGlobal.ScoreMode = PlayerPrefs.GetInt("ScoreMode", 0) == 0 ? GameGlobal.ScoreModes.ROUND : GameGlobal.ScoreModes.POINT;
    }

    /// <summary>
    /// Mirror of LoadGameGlobalPrefs; it must keep the same keys and the same 0/1 mapping or saved
    /// options will load as different modes.
    /// </summary>
    private void SaveGameGlobalPrefs()
    {
        PlayerPrefs.SetInt("MaxDouble", GameGlobal.MaxDouble);
        PlayerPrefs.SetInt("MaxScore", GameGlobal.MaxScore);
        PlayerPrefs.SetInt("NumberOfPlayers", GameGlobal.NumberOfPlayers);
        PlayerPrefs.SetInt("CPULevel", GameGlobal.CPULevel == GameGlobal.CPULevels.BEGINNER ? 0 : 1);
        PlayerPrefs.SetInt("GameMode", GameGlobal.GameMode == GameGlobal.GameModes.DRAW ? 0 : 1);
        PlayerPrefs.SetInt("ScoreMode", GameGlobal.ScoreMode == GameGlobal.ScoreModes.ROUND ? 0 : 1);
    }

    /// <summary>
    /// GameScene reads IsLoadGame to resume a saved game instead of starting from the options.
    /// </summary>
    public void OnLoadGameClick()
    {
        GameGlobal.IsLoadGame = true;
        SceneManager.LoadScene("GameScene");
    }

    public void OnMenuClick()
    {
        menuPanel.SetActive(true);
    }

    public void OnSignOut()
    {
        OnCloseMenu();
        if (AccountController.Instance.UserType != AccountController.UserTypes.Offline)
        {
            StartCoroutine(StartStandBy("signing out", 1));
            AccountController.Instance.LogOff(OnSignOutCallback);
        }
    }

    /// <summary>
    /// The user is set to Offline only when the server confirms the sign-out; on failure the status
    /// stays online.
    /// </summary>
    private void OnSignOutCallback(bool success)
    {
        if (success)
        {
            StartCoroutine(StartStandBy("signed out", 1));
            AccountController.Instance.UserType = AccountController.UserTypes.Offline;
            SetUserStatus();
        }
        else
        {
            StartCoroutine(StartStandBy("sign out error",1));
        }
    }

    public void OnExitClick()
    {
        menuPanel.SetActive(false);
        Application.Quit();
    }
    
    public void OnCloseMenu()
    {
        // Looks for the SlideBehaviour on the menu panel or one of its children and lets its
        // slide-out animation close the menu.
        var slide = menuPanel.GetComponentInChildren<SlideBehaviour>();
        slide.SlideOut();
    }

    /// <summary>
    /// Adds the coin cost to each score label only for multiplayer. The costs shown match the
    /// BidAmount values SetOptions picks: 5, 10 or 15 coins.
    /// </summary>
    private void SetScoreToWin(bool isMultiplayer)
    {
        var score50Text = score50.GetComponentInChildren<Text>();
        var score100Text = score100.GetComponentInChildren<Text>();
        var score150Text = score150.GetComponentInChildren<Text>();

        var score2of3Text = score2of3.GetComponentInChildren<Text>();
        var score3of5Text = score3of5.GetComponentInChildren<Text>();
        var score4of7Text = score4of7.GetComponentInChildren<Text>();

        if (isMultiplayer)
        {
            score50Text.text = "50 (¢5)";
            score100Text.text = "100 (¢10)";
            score150Text.text = "150 (¢15)";
            score2of3Text.text = "2/3 (¢5)";
            score3of5Text.text = "3/5 (¢10)";
            score4of7Text.text = "4/7 (¢15)";
        }
        else
        {
            score50Text.text = "50";
            score100Text.text = "100";
            score150Text.text = "150";
            score2of3Text.text = "2/3";
            score3of5Text.text = "3/5";
            score4of7Text.text = "4/7";
        }
    }

    /// <summary>
    /// Turns the toggles into GameGlobal settings and saves them. "Double 6 draw" gives DRAW mode
    /// with max double 6; otherwise the mode is BLOCK, with max double 6 or 9.
    /// </summary>
    private void SetOptions()
    {
        if (double6Draw.isOn)
        {
            GameGlobal.MaxDouble = 6;
            GameGlobal.GameMode = GameGlobal.GameModes.DRAW;
        }
        else
        {
            GameGlobal.GameMode = GameGlobal.GameModes.BLOCK;
            GameGlobal.MaxDouble = double6Block.isOn ? 6 : 9;
        }

        GameGlobal.IsLoadGame = false;
        // Teams are used only in a four-player game.
        GameGlobal.IsPlayingWithTeams = GameGlobal.NumberOfPlayers == 4;
        // The first score toggle that is on wins, and if none is on the result falls to 4 (best 4
        // of 7). For example, with only 3/5 on, MaxScore = 3 and ScoreMode becomes ROUND because 3
        // < 50. With more than one player, BidAmount becomes 10.
        GameGlobal.MaxScore = score50.isOn ? 50 : score100.isOn ? 100 : score150.isOn ? 150 : score2of3.isOn ? 2 : score3of5.isOn ? 3 : 4;
        GameGlobal.ScoreMode = GameGlobal.MaxScore >= 50 ? GameGlobal.ScoreModes.POINT : GameGlobal.ScoreModes.ROUND;

        if (GameGlobal.NumberOfPlayers > 1) 
            GameGlobal.BidAmount = score50.isOn ? 5 : score100.isOn ? 10 : score150.isOn ? 15 : score2of3.isOn ? 5 : score3of5.isOn ? 10 : 15;
        else
            GameGlobal.BidAmount = 0;
            
        SaveGameGlobalPrefs();
        GameGlobal.IsInvitation = false;
    }

    /// <summary>
    /// Asks FriendManager for the friend list and polls until it reports ready. It then shows the
    /// list, or an error message if loading failed.
    /// </summary>
    IEnumerator LoadingFriends()
    {
        yield return new WaitForEndOfFrame();
        FriendManager.instance.GetFriends();
        while (!FriendManager.instance.isFriendsReady)
        {
            yield return null;
        }
        yield return new WaitForEndOfFrame();
        if (FriendManager.instance.errorLoading)
        {
            StartCoroutine(StartStandBy("Error loading friends", 3));
        }
        else
        {
            ShowFriends();
        }
    }

    /// <summary>
    /// After a successful add, the list is reloaded so the new friend appears.
    /// </summary>
    private void AddFriendCallBack(bool result)
    {
        if (result)
        {
            StartCoroutine(StartStandBy("Friend added", 3));
            StartCoroutine(LoadingFriends());
        }
        else
        {
            StartCoroutine(StartStandBy("Adding friend failed", 3));
        }
    }
     
    /// <summary>
    /// The form is cleared and closed in every case; a request is sent only if a friend was found
    /// first.
    /// </summary>
    public void OnAddFriend()
    {
        friendEmailInput.text = String.Empty;
        friendDisplayNameText.text = String.Empty;
        findFriendPanel.SetActive(false);
        if (friendPlayerId != string.Empty)
        {
            FriendManager.instance.AddFriend(friendPlayerId, AddFriendCallBack);
        }
    }

    /// <summary>
    /// Clears any earlier search result so Add stays disabled until FriendFoundCallback finds
    /// someone.
    /// </summary>
    public void OnOpenFindFriend()
    {
        friendPlayerId = string.Empty;
        friendPicture.color = Color.grey;
        addFriendButton.interactable = false;
        findFriendPanel.SetActive(true);
    }

    public void OnCloseFindFriendClick()
    {
        friendEmailInput.text = String.Empty;
        friendDisplayNameText.text = String.Empty;
        findFriendPanel.SetActive(false);
    }

    /// <summary>
    /// Ends the "please wait" started by OnPlayClick and starts waiting for a challenge from this
    /// panel. With no friends, it shows "no friends" for 4 seconds and then opens the find-friend
    /// form through the callback.
    /// </summary>
    public void ShowFriends()
    {
        StopStandBy();
        friendsPanel.SetActive(true);
        StartCoroutine(WaitForChallenge());
        if (FriendManager.instance.friends.Count > 0)
        {
            friendsPanel.SetActive(true);
        }
        else
        {
            StartCoroutine(StartStandBy("no friends", 4, () =>
            {
                friendPicture.color = Color.grey;
                addFriendButton.interactable = false;
                findFriendPanel.SetActive(true);
            }));
        }
    }

    /// <summary>
    /// A null player id means the search found no one; the Add button then stays disabled.
    /// </summary>
    public void FriendFoundCallback(String playerId, String displayName)
    {
        if (playerId != null)
        {
            friendDisplayNameText.text = displayName;
            friendPlayerId = playerId;
            addFriendButton.interactable = true;
            friendPicture.color = Color.white;
        }
        else
        {
            friendDisplayNameText.text = LanguageManager.Instance.GetString("Friend Not found");
        }

    }
    
    public void OnFindFriend()
    {
        FriendManager.instance.FindFriend(friendEmailInput.text, FriendFoundCallback);
    }
    
    /// <summary>
    /// Waits until FriendManager reports either a created challenge, which loads the game, or a
    /// cancelled invite. A cancel with an empty reason, as set by OnCloseFriendsClick, closes the
    /// panel without a message.
    /// </summary>
    IEnumerator WaitForChallenge()
    {
        while (!FriendManager.instance.ChallengeCreated && !FriendManager.instance.InviteCancelled)
            yield return null;

        friendsPanel.SetActive(false);

        if (FriendManager.instance.ChallengeCreated)
        {
            SceneManager.LoadScene("GameScene");
        }
        else if (FriendManager.instance.InviteCancelled && FriendManager.instance.CancelReason != String.Empty)
        {
            StartCoroutine( StartStandBy(FriendManager.instance.CancelReason, 3));
        }
    }

    /// <summary>
    /// Requires at least 5 coins, the lowest bid, before the options even open. Only email and
    /// Facebook accounts may play friends; guests and offline users get the login panel and a
    /// message instead.
    /// </summary>
    public void OnPlayWithFriendsClick()
    {
        if (CoinManager.Instance.Coins < 5)
        {
            StartCoroutine(StartStandBy("insufficient coins", 3));
            return;
        }
        
        if (AccountController.Instance.UserType == AccountController.UserTypes.Email ||
            AccountController.Instance.UserType == AccountController.UserTypes.Facebook)
        {
            LoadGameGlobalPrefs();
            GameGlobal.NumberOfPlayers = 2;
            // Two players and the last saved options, with coin costs on the labels; OnPlayClick
            // later checks the chosen bid against the player's coins.
            SetScoreToWin(true);
            OpenOptions();
        }
        else
        {
            loginPanel.SetActive(true);
            StartCoroutine(StartStandBy("only email and facebook", 4));            
        }
    }

    /// <summary>
    /// Single player against the CPU: no bid, so SetOptions sets BidAmount to 0.
    /// </summary>
    public void OnBeginner()
    {
        GameGlobal.NumberOfPlayers = 1;
        GameGlobal.CPULevel = GameGlobal.CPULevels.BEGINNER;
        SetScoreToWin(false);
        OpenOptions();
    }

    public void OnAdvance()
    {
        GameGlobal.NumberOfPlayers = 1;
        GameGlobal.CPULevel = GameGlobal.CPULevels.ADVANCE;
        SetScoreToWin(false);
        OpenOptions();
    }

    /// <summary>
    /// Sets the toggles to match GameGlobal. Exactly one double/mode toggle is turned on. A score
    /// toggle is on only if MaxScore equals its value, so an unexpected MaxScore leaves every score
    /// toggle off. ScoreMode is worked out again from MaxScore: for example, 100 gives POINT and 3
    /// gives ROUND.
    /// </summary>
    public void OpenOptions()
    {
        if (GameGlobal.GameMode == GameGlobal.GameModes.DRAW)
        {
            double6Draw.isOn = true;
            double6Block.isOn = false;
            double9Block.isOn = false;
        }
        else if (GameGlobal.MaxDouble == 6)
        {
            double6Block.isOn = true;
            double6Draw.isOn = false;
            double9Block.isOn = false;
        }
        else
        {
            double9Block.isOn = true;
            double6Block.isOn = false;
            double6Draw.isOn = false;
        }

        score50.isOn = GameGlobal.MaxScore == 50;
        score100.isOn = GameGlobal.MaxScore == 100;
        score150.isOn = GameGlobal.MaxScore == 150;
        score2of3.isOn = GameGlobal.MaxScore == 2;
        score3of5.isOn = GameGlobal.MaxScore == 3;
        score4of7.isOn = GameGlobal.MaxScore == 4;
        GameGlobal.ScoreMode = GameGlobal.MaxScore >= 50 ? GameGlobal.ScoreModes.POINT : GameGlobal.ScoreModes.ROUND;
        
        optionsPanel.SetActive(true);
    }

    public void OnHowToPlay()
    {
        howToPlayPanel.SetActive(true);
        step1Panel.SetActive(true);
        step2Panel.SetActive(false);
        step3Panel.SetActive(false);
        currentStep = 1;
    }

    /// <summary>
    /// Moving past page 3 closes the panel with currentStep at 4; OnHowToPlay sets it back to 1 the
    /// next time the panel opens.
    /// </summary>
    public void OnNextClick()
    {
        currentStep++;
        if (currentStep == 2)
        {
            step1Panel.SetActive(false);
            step2Panel.SetActive(true);
            step3Panel.SetActive(false);
        } else if (currentStep == 3)
        {
            step1Panel.SetActive(false);
            step2Panel.SetActive(false);
            step3Panel.SetActive(true);
        }
        else
        {
            howToPlayPanel.SetActive(false);
        }
    }
    /// <summary>
    /// Moving back from page 1 closes the panel with currentStep at 0.
    /// </summary>
    public void OnPreviousClick()
    {
        currentStep--;
        if (currentStep == 1)
        {
            step1Panel.SetActive(true);
            step2Panel.SetActive(false);
            step3Panel.SetActive(false);
        } else if (currentStep == 2)
        {
            step1Panel.SetActive(false);
            step2Panel.SetActive(true);
            step3Panel.SetActive(false);
        }
        else
        {
            howToPlayPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Called by ChallengeManager when matchmaking pairs the player. It stops the spinner, restores
    /// the opponent icon, writes the fixed quick-match settings and unregisters the match
    /// callbacks.
    /// </summary>
    private void OnMatchFound(string uid, string opponentId)
    {
        spinner.GetComponent<SpinnerBehaviour>().spinning = false;
        spinner.SetActive(false);

        var c = opponentAvatarIcon.color;
        
        c.a = 255; 
        
        opponentAvatarIcon.color = c;

        GameGlobal.NumberOfPlayers = 2;
        GameGlobal.MaxScore = _quickMatchMaxScore;
        GameGlobal.MaxDouble = 6;
        GameGlobal.GameMode = GameGlobal.GameModes.DRAW;
        GameGlobal.IsLoadGame = false;
        GameGlobal.BidAmount = _quickMatchEntry;
        GameGlobal.GameType = GameGlobal.GameTypes.QUICK;
        GameGlobal.ScoreMode = GameGlobal.ScoreModes.ROUND;

        ChallengeManager.instance.RegisterMatch(null, null);
        // The flags are reset before the wait starts, so a result left over from an earlier quick
        // match cannot end the new wait.
        ChallengeManager.instance.quickChallengeCreated = false;
        ChallengeManager.instance.quickChallengeCancel = false;

        StartCoroutine(WaitForQuickChallenge());
        ChallengeManager.instance.CreateQuickChallenge(opponentId, LanguageManager.Instance.GetString("opponent"));
    }
    
    /// <summary>
    /// Polls the two ChallengeManager flags: a created challenge loads the game, and a cancelled
    /// one shows a failure message.
    /// </summary>
    IEnumerator WaitForQuickChallenge()
    {
        while (!ChallengeManager.instance.quickChallengeCreated && !ChallengeManager.instance.quickChallengeCancel)
            yield return null;

        quickMatchPanel.SetActive(false);

        if (ChallengeManager.instance.quickChallengeCreated)
        {
            SceneManager.LoadScene("GameScene");
        }
        else
        {
            StartCoroutine( StartStandBy("Quick Match Failed to Start", 3));
        }
    }
    
    /// <summary>
    /// Restores the search UI, tells the player no match was found and unregisters the callbacks so
    /// a later search starts clean.
    /// </summary>
    private void OnMatchNotFound()
    {
        spinner.GetComponent<SpinnerBehaviour>().spinning = false;
        spinner.SetActive(false);
        var c = opponentAvatarIcon.color;
        c.a = 255;
        opponentAvatarIcon.color = c;
        quickMatchPanel.SetActive(false);
        StartCoroutine( StartStandBy("Match Not Found", 3));
        ChallengeManager.instance.RegisterMatch(null, null);
    }
    
    /// <summary>
    /// Only errors are handled here; on success the search goes on and ends through OnMatchFound or
    /// OnMatchNotFound.
    /// </summary>
    private void OnQuickMatchChallenge(bool hasError)
    {
        Debug.Log($"OnQuickMatchChallenge: Callback, hasError={hasError}");
        matchResponseReceived = true;
        if (hasError)
        {
            spinner.GetComponent<SpinnerBehaviour>().spinning = false;
            spinner.SetActive(false);
            var c = opponentAvatarIcon.color;
            c.a = 255;
            opponentAvatarIcon.color = c;
            quickMatchPanel.SetActive(false);

            ChallengeManager.instance.RegisterMatch(null, null);

            StartCoroutine(StartStandBy("error receiving", 2));
        }
    }

    /// <summary>
    /// Starts matchmaking after checking the entry fee. The opponent icon is dimmed while
    /// searching. The match callbacks are registered before the request is sent, so a fast reply is
    /// not missed. GameGlobal is set to the same fixed quick-match settings OnMatchFound writes
    /// again later.
    /// </summary>
    private void ShowQuickMatch()
    {
        if (CoinManager.Instance.Coins < _quickMatchEntry)
        {
            StartCoroutine(StartStandBy("insufficient coins buy", 4));
            return;
        }
        
        myNameText.text = AccountController.Instance.UserName;
        oppenentNameText.text = "----";
        myCoinsText.text = "¢" + CoinManager.Instance.Coins.ToString();

        spinner.SetActive(true);
        spinner.GetComponent<SpinnerBehaviour>().spinning = true;

        quickMatchPanel.SetActive(true);

        quickMatchError = false;
        quickMatchStarted = false;
        
        var c = opponentAvatarIcon.color;
        c.a = 0.5f;
        opponentAvatarIcon.color = c;

        ChallengeManager.instance.RegisterMatch(OnMatchFound, OnMatchNotFound);

        GameGlobal.BidAmount = _quickMatchEntry;
        GameGlobal.GameMode = GameGlobal.GameModes.DRAW;
        GameGlobal.GameType = GameGlobal.GameTypes.QUICK;
        GameGlobal.ScoreMode = GameGlobal.ScoreModes.ROUND;
        GameGlobal.MaxDouble = 6;
        GameGlobal.MaxScore = _quickMatchMaxScore;
        GameGlobal.NumberOfPlayers = 2;
        ChallengeManager.instance.CreateFindQuickMatch(OnQuickMatchChallenge);
    }
    
    /// <summary>
    /// Offline users must log in first; ShowLogin stores ShowQuickMatch so the search starts right
    /// after a successful login.
    /// </summary>
    public void OnQuickMatchClick()
    {
        if (AccountController.Instance.UserType == AccountController.UserTypes.Offline)
        {
            ShowLogin(ShowQuickMatch);
        }
        else
        {
            ShowQuickMatch();
        }
    }
    
    public void OnQuickMatchClose()
    {
        quickMatchPanel.SetActive(false);
        ChallengeManager.instance.CancelMatch();
    }
    
    public void OnCloseOptionsClick()
    {
        optionsPanel.SetActive(false);
    }

    public void OnCloseMultiplayerClick()
    {
        loginPanel.SetActive(false);
    }

    public void OnCloseFriendsClick()
    {
        // An empty reason with InviteCancelled set makes WaitForChallenge close without a message.
        friendsPanel.SetActive(false);
        FriendManager.instance.CancelReason = String.Empty;
        FriendManager.instance.InviteCancelled = true;
    }

    public void OnPracticeClick()
    {
        LoadGameGlobalPrefs();
        practicePanel.SetActive(true);
    }

    public void OnClosePracticeClick()
    {
        practicePanel.SetActive(false);
    }

    /// <summary>
    /// SetOptions runs first so NumberOfPlayers and BidAmount reflect the toggles. With two players
    /// the bid is checked against the coins and then the friend list loads; any other player count
    /// goes straight to GameScene.
    /// </summary>
    public void OnPlayClick()
    {
        SetOptions();
        if (GameGlobal.NumberOfPlayers == 2)
        {
            optionsPanel.SetActive(false);
            if (CoinManager.Instance.Coins < GameGlobal.BidAmount)
            {
                StartCoroutine(StartStandBy("insufficient win score", 4));
                return;
            }

            StartCoroutine(StartStandBy("please wait", 3));
            StartCoroutine(LoadingFriends());
        }
        else
            SceneManager.LoadScene("GameScene");
    }

    #endregion

    #region Store region

    /// <summary>
    /// Offline users see "online required" and the login dialog, with ShowStore kept as the
    /// follow-up after login.
    /// </summary>
    public void OnStoreClick()
    {
        if (AccountController.Instance.UserType == AccountController.UserTypes.Offline)
        {
            StartCoroutine(StartStandBy("online required", 2));
            ShowLogin(ShowStore);
        }
        else
        {
            ShowStore();
        }
    }

    public void OnCloseStoreClick()
    {
        claimButton.GetComponent<Animator>().enabled = false;
        storePanel.SetActive(false);
    }

    public void Buy500Coins()
    {
        StoreController.Instance.Buy500Coins();
        storePanel.SetActive(false);
    }

    public void Buy2000Coins()
    {
        StoreController.Instance.Buy2000Coins();
        storePanel.SetActive(false);
    }

    public void Buy8000Coins()
    {
        StoreController.Instance.Buy8000Coins();
        storePanel.SetActive(false);
    }

    /// <summary>
    /// Checks again that the user is online, since it also runs as the deferred action after a
    /// login.
    /// </summary>
    private void ShowStore()
    {
        if (AccountController.Instance.UserType != AccountController.UserTypes.Offline)
        {
            claimButton.interactable = true;
            storePanel.SetActive(true);
        }
        else
        {
            StartCoroutine(StartStandBy("User need to be online", 3));
        }
    }

    /// <summary>
    /// Replaces the "please wait" shown by ClaimRewardCoins with a failure message.
    /// </summary>
    public void OnRewaredVideoFailed()
    {
        StartCoroutine(StartStandBy("Ad Failed", 3));
    }
    
    /// <summary>
    /// Ends the waiting message early by clearing the shared flag, so StartStandBy hides the panel
    /// on its next step.
    /// </summary>
    public void OnRewaredVideo()
    {
        IsStandBy = false;
    }
    
    /// <summary>
    /// Requests a rewarded ad and disables the claim button until the store is opened again. It
    /// shows "please wait" for up to 10 seconds, which the ad handlers end or replace.
    /// </summary>
    public void ClaimRewardCoins()
    {
        storePanel.GetComponent<AdsBehaviour>().RequestRewardedVideo();
        claimButton.interactable = false;
        storePanel.SetActive(false);
        StartCoroutine(StartStandBy("please wait", 10));
        coinsText.text = "¢ : " + CoinManager.Instance.Coins;
    }

    #endregion
    
}
