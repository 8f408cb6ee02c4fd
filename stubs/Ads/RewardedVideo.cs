// Stand-in for the ad network (not to be had here): a rewarded video plays at once and is watched to the end,
// unless the setting DOMINOES_ADS_FAIL is set, when it fails to load.
using System;
using UnityEngine;

namespace Ads
{
    public static class RewardedVideo
    {
        public static void Show(Action<bool> onFinished) =>
            Runtime.Later(() => onFinished(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOMINOES_ADS_FAIL"))));
    }
}
