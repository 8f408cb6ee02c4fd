/*
 * Shows a rewarded video and, once it is watched to the end, asks the server to credit 10 coins,
 * then stores the balance the server returns in CoinManager. RegisterLoadCallbacks must run first,
 * because both callbacks are invoked without a null check.
 */
using System;
using Ads;
using GameSparks.Api.Requests;
using UnityEngine;

public class AdsBehaviour : MonoBehaviour
{
    const int RewardCoins = 10;

    private Action onRewarded;
    private Action onFailed;

    public void RegisterLoadCallbacks(Action rewarded, Action failed)
    {
        onRewarded = rewarded;
        onFailed = failed;
    }

    // a video watched to the end credits the reward to the account
    public void RequestRewardedVideo()
    {
        RewardedVideo.Show(watched =>
        {
            if (!watched)
            {
                onFailed();
                return;
            }

            new GSRequest("Credit").Set("amount", RewardCoins).Send(response =>
            {
                if (response.HasErrors)
                {
                    onFailed();
                    return;
                }

                CoinManager.Instance.Coins = (int)response.Data["coins"];
                onRewarded();
            });
        });
    }
}
