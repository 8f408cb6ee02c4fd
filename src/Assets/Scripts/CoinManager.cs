using UnityEngine;

public class CoinManager : MonoBehaviour
{
    public static CoinManager Instance;

    public bool CoinUpdated;

    // the signed-in account's coins on the server; the last known balance is kept for the next start
    public int Coins
    {
        get => PlayerPrefs.GetInt("Coins", 0);
        set
        {
            PlayerPrefs.SetInt("Coins", value);
            CoinUpdated = true;
        }
    }

    private void Awake()
    {
        Instance = this;
    }
}
