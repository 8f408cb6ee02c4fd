/*
 * Plain data for one player, filled from server responses.
 */
using UnityEngine;

public class User
{
    public string UserId;
    public string DisplayName;
    public Texture Picture;
    public string FacebookId;
}
