// Stand-in for the Facebook SDK (not to be had here): signs in as the Facebook user that the setting
// DOMINOES_FACEBOOK_USER names, fails when none is set; invite and share print what they would post.
using System;
using UnityEngine;

namespace Facebook.Unity
{
    public class LoginResult
    {
        public string Error;
        public string AccessToken;
    }

    public static class FB
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Action onInitComplete)
        {
            IsInitialized = true;
            onInitComplete?.Invoke();
        }

        public static void Login(Action<LoginResult> callback)
        {
            var user = Environment.GetEnvironmentVariable("DOMINOES_FACEBOOK_USER");
            callback(string.IsNullOrEmpty(user) ? new LoginResult { Error = "login cancelled" } : new LoginResult { AccessToken = "fb:" + user });
        }

        /// <summary>The signed-in user's picture: a blank placeholder.</summary>
        public static Texture2D ProfilePicture() => new Texture2D(128, 128);

        public static void Invite(string message) => Console.WriteLine("facebook invite: " + message);

        public static void Share(string title, string description) => Console.WriteLine("facebook share: " + title + " " + description);
    }
}
