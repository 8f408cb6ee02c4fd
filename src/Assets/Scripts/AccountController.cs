/*
 * Signs the player in to the game server as a guest, with email, by registering, or with a
 * Facebook token, and keeps the account id, name, server token and kind of sign-in in PlayerPrefs
 * for the next start. Every sign-in goes through Login. Login calls back null when the server
 * cannot be reached or times out, and an error account when the server refuses. Otherwise it
 * stores the answer, sets the coin balance and calls back with the player's id and name.
 */
using System;
using GameSparks.Api.Requests;
using GameSparks.Core;
using UnityEngine;

public class AccountController : MonoBehaviour
{
    public enum UserTypes { Offline, Guest, Email, Facebook }

    public static AccountController Instance;

    public string UserId;
    public string UserName;
    public string Password;
    public string uuId;

    public bool gsAvailable => GS.Available;

    public UserTypes UserType
    {
        // With nothing stored the value is 0, so a fresh install reads as Offline.
        get => (UserTypes)PlayerPrefs.GetInt("UserType", 0);
        set => PlayerPrefs.SetInt("UserType", (int)value);
    }

    private void Awake()
    {
        Instance = this;
        UserId = PlayerPrefs.GetString("UserId", string.Empty);
        UserName = PlayerPrefs.GetString("UserName", string.Empty);
        // the device keeps the server's sign-in token in place of the password
        Password = PlayerPrefs.GetString("AuthToken", string.Empty);
    }

    public void LoginAsGuest(string displayName, Action<UserAccount> callback)
    {
        var request = new GSRequest("GuestLogin").Set("deviceId", DeviceManager.Instance.DeviceId).Set("displayName", displayName);
        // The guest's user id comes from the device id; a device "abc" gives "Guest_abc".
        Login(request, UserTypes.Guest, "Guest_" + DeviceManager.Instance.DeviceId, string.Empty, callback);
    }

    public void LoginWithEmail(string email, string password, Action<UserAccount> callback)
    {
        Login(new GSRequest("EmailLogin").Set("email", email).Set("password", password), UserTypes.Email, email, password, callback);
    }

    public void RegisterWithEmail(string email, string password, string displayName, string picture, Action<UserAccount> callback)
    {
        var request = new GSRequest("Register").Set("email", email).Set("password", password).Set("displayName", displayName);
        Login(request, UserTypes.Email, email, password, callback);
    }

    public void LoginWithFacebook(string accessToken, Action<UserAccount> callback)
    {
        // No user id is passed, so Login takes the Facebook id from the server's answer.
        Login(new GSRequest("FacebookLogin").Set("accessToken", accessToken), UserTypes.Facebook, null, string.Empty, callback);
    }

    private void Login(GSRequest request, UserTypes type, string userId, string password, Action<UserAccount> callback)
    {
        if (!gsAvailable)
        {
            callback(null);
            return;
        }

        request.Send(response =>
        {
            if (response.HasErrors)
            {
                // A timeout answers null, the same as having no server; any other error answers an
                // account with error set.
                callback(response.Error == "timeout" ? null : new UserAccount { error = true });
                return;
            }

            uuId = (string)response.Data["playerId"];
            UserName = (string)response.Data["displayName"];
            UserId = userId ?? (string)response.Data["facebookId"];
            // For this run Password holds what was typed, although only the server's token is
            // stored for the next start.
            Password = password;
            UserType = type;
            PlayerPrefs.SetString("UserId", UserId);
            PlayerPrefs.SetString("UserName", UserName);
            PlayerPrefs.SetString("AuthToken", (string)response.Data["authToken"]);
            CoinManager.Instance.Coins = (int)response.Data["coins"];
            callback(new UserAccount { playerId = uuId, displayName = UserName });
        });
    }

    /// <summary>
    /// The callback gets true when the session ended without an error. The stored account is left
    /// in PlayerPrefs.
    /// </summary>
    public void LogOff(Action<bool> callback)
    {
        new GSRequest("EndSession").Send(response => callback(!response.HasErrors));
    }
}
