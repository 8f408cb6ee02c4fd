/*
 * Sells three coin packs through the billing store. Once a purchase is paid, it asks the server to
 * credit the pack's coins and stores the returned balance in CoinManager. Init must report success
 * before any purchase; until then Buy only logs a message.
 */
using Billing;
using GameSparks.Api.Requests;
using UnityEngine;

public class StoreController : MonoBehaviour
{
    public static StoreController Instance;

    private bool isInitialized;

    private void Awake()
    {
        Instance = this;
    }

    public void Init()
    {
        BillingStore.Initialize(result => isInitialized = result);
    }

    public void Buy500Coins()
    {
        Buy("coins500", 500);
    }

    public void Buy2000Coins()
    {
        Buy("coins2000", 2000);
    }

    public void Buy8000Coins()
    {
        Buy("coins8000", 8000);
    }

    // a paid purchase is credited to the account on the server
    private void Buy(string productId, int coins)
    {
        if (!isInitialized)
        {
            Debug.Log(LanguageManager.Instance.GetString("purchasing"));
            return;
        }

        BillingStore.Purchase(productId, paid =>
        {
            // A purchase that is not paid, or a server error after payment, leaves the balance
            // unchanged and reports nothing.
            if (paid)
                new GSRequest("Credit").Set("amount", coins).Send(response =>
                {
                    if (!response.HasErrors)
                        CoinManager.Instance.Coins = (int)response.Data["coins"];
                });
        });
    }
}
