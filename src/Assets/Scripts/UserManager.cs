/*
 * Holds the profile picture that Facebook login sets, reached through the static instance.
 */
using UnityEngine;

public class UserManager : MonoBehaviour
{
    public static UserManager instance;

    public Texture2D profilePicture;

    private void Awake()
    {
        instance = this;
    }
}
