using UnityEngine;

/// <summary>
/// Interstitials until a purchase turns ads off (BannerResizer keeps the banner's strip until then),
/// and rewarded videos with a wait per kind (Settings.rewardedAdLimits) since that kind's last
/// paid-out video.
/// </summary>
public class AdsController : MonoBehaviour {

	public static AdsController instance;

	public event System.Action OnAdsDisabledEvent;

	void Awake() {
		instance = this;
		DontDestroyOnLoad(gameObject);
	}

	public bool AdsEnabled() {
		return PlayerPrefs.GetInt("AdsDisabled", 0) == 0;
	}

	/// <summary>
	/// For good: kept in PlayerPrefs.
	/// </summary>
	public void DisableAds() {
		PlayerPrefs.SetInt("AdsDisabled", 1);
		if (OnAdsDisabledEvent != null) {
			OnAdsDisabledEvent();
		}
	}

	/// <summary>
	/// Ticks until a video of this kind may be shown again; a kind not in the table has no wait.
	/// </summary>
	long TicksToNextVideo(string kind) {
		int wait;
		if (!Settings.rewardedAdLimits.TryGetValue(kind, out wait)) {
			return 0;
		}
		long lastVideoAt = long.Parse(PlayerPrefs.GetString("last_video_at_" + kind, "0"));
		return lastVideoAt + wait * System.TimeSpan.TicksPerSecond - System.DateTime.UtcNow.Ticks;
	}

	public bool CanShowCoinsVideo(string kind) {
		return AdNetwork.HasRewardedVideo() && TicksToNextVideo(kind) <= 0;
	}

	/// <summary>
	/// "Xm Ys", like the lives timer.
	/// </summary>
	public string GetTimeToShowCoinsVideo(string kind) {
		long seconds = System.Math.Max(TicksToNextVideo(kind), 0) / System.TimeSpan.TicksPerSecond;
		return (seconds / 60) + "m " + (seconds % 60) + "s";
	}

	/// <summary>
	/// A video watched to the end starts the wait for its kind and calls back with a reward above 0;
	/// otherwise the reward is 0.
	/// </summary>
	public void ShowCoinsVideo(System.Action<int> callback, string kind) {
		AdNetwork.ShowRewardedVideo(kind, (bool watched) => {
			if (watched) {
				PlayerPrefs.SetString("last_video_at_" + kind, System.DateTime.UtcNow.Ticks.ToString());
			}
			if (callback != null) {
				callback(watched ? 1 : 0);
			}
		});
	}

	public void ShowInterstitial(System.Action<bool> callback) {
		AdNetwork.ShowInterstitial(() => {
			if (callback != null) {
				callback(true);
			}
		});
	}
}
