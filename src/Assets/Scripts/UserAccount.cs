/// <summary>
/// Sign-in result: error when refused, otherwise the player's id and name.
/// </summary>
public class UserAccount
{
    public bool error;
    public string playerId;
    public string displayName;
}
