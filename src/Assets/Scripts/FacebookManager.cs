/*
 * Wraps Facebook sign-in, invite and share, and reports the login result through flags that other
 * code polls. Login clears IsLoggedIn; the SDK callback sets the error flag and, on success, keeps
 * the access token and stores the profile picture on UserManager.
 */
using Facebook.Unity;
using UnityEngine;

public class FacebookManager : MonoBehaviour
{
    public static FacebookManager Instance;

    public bool IsInitialized;
    public bool IsLoggedIn;
    public bool IsLoggedInError;

    private string accessToken;

    private void Awake()
    {
        Instance = this;
        FB.Init(() => IsInitialized = true);
    }

    public void Login()
    {
        IsLoggedIn = false;
        FB.Login(result =>
        {
            IsLoggedInError = result.Error != null;
            if (!IsLoggedInError)
            {
                accessToken = result.AccessToken;
                UserManager.instance.profilePicture = FB.ProfilePicture();
            }
            // IsLoggedIn marks that the attempt finished, whether it failed or not;
            // IsLoggedInError tells which.
            IsLoggedIn = true;
        });
    }

    public string GetAccessToken()
    {
        return accessToken;
    }

    public void Invite()
    {
        FB.Invite(LanguageManager.Instance.GetString("play invitation") + " " + LanguageManager.Instance.GetString("download free"));
    }

    public void Share(string title, string description)
    {
        FB.Share(title, description);
    }
}
