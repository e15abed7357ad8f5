// Stand-in for the game's ad manager (an ad service, not rebuilt): no ad is shown. It keeps whether
// a banner would show, and a rewarded ad is always ready unless a test switches rewardedAdReady off.
using UnityEngine;

public class AdManager : MonoBehaviour
{
    public static AdManager instance;

    public bool bannerShowing;
    public bool rewardedAdReady = true;

    void Awake()
    {
        instance = this;
    }

    public void RequestBanner()
    {
        bannerShowing = true;
    }

    public void DestroyBanner()
    {
        bannerShowing = false;
    }

    public void RemoveAds()
    {
        bannerShowing = false;
    }

    public bool RewardedAdIsReady()
    {
        return rewardedAdReady;
    }
}
