// Stand-in for the ad network: it always has an ad, writes what it shows to the log and reports
// every ad as watched to the end.
using System;
using UnityEngine;

public static class AdNetwork {

	public static bool HasRewardedVideo() { return true; }

	public static void ShowRewardedVideo(string placement, Action<bool> closed) {
		Debug.Log("Ad network: rewarded video (" + placement + ") watched to the end");
		closed(true);
	}

	public static void ShowInterstitial(Action closed) {
		Debug.Log("Ad network: interstitial shown");
		closed();
	}
}
