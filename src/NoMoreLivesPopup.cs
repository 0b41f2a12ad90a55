/*
 * Shows an out-of-lives dialog that offers three ways out: closing it, buying lives with coins, or
 * earning lives by watching a video ad. While the object is active, two coroutines started in
 * OnEnable poll every half second. One refreshes the lives count and next-life countdown and shows
 * or hides the purchase buttons; the other shows whether an ad video is ready. Each exit path ends
 * in Hide, which deactivates the object, so OnDisable stops both coroutines, and then runs the
 * callback given to Show.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class NoMoreLivesPopup : MonoBehaviour {
	public Text livesText;
	public Text timerText;
	public Button closeButton;
	public Button refillButton;
	public Button watchAdButton;
	public Text adText;
	public StorePopup storePopup;
	/// <summary>
	/// Coin price of one refill; checked against the current balance before anything is deducted.
	/// </summary>
	public int cost = 200;
	/// <summary>
	/// Stored by Show and run by every Hide; it is not cleared afterwards, so it runs again on any
	/// later Hide until Show replaces it (a null argument clears it).
	/// </summary>
	private System.Action callback;
	private Coroutine timerTask;
	private Coroutine adTimerTask;


	public void Show(System.Action callback = null) {
		this.callback = callback;
		this.gameObject.SetActive(true);
	}

	/// <summary>
	/// Deactivating before the callback means OnDisable has already stopped both coroutines, so a
	/// callback that calls Show again gets fresh ones.
	/// </summary>
	public void Hide() {
		this.gameObject.SetActive(false);
		if (callback != null) {
			this.callback();
		}
	}


	void onCloseButton() {
		Hide();

		DoAnalytics();
	}

	/// <summary>
	/// Resets, fills and logs one "noMoreLives" event; "where" is "Menu" when no gameplay
	/// controller exists, otherwise the current mode; closing logs zero lives and zero coins.
	/// </summary>
	void DoAnalytics(int increase=0, int coinsSpent=0) {
		AnalyticsController.instance.ResetEvent("noMoreLives");
		string where = GameplayController.instance == null ? "Menu" : GameplayController.mode.ToString();
		AnalyticsController.instance.BuildEvent("noMoreLives", "where", where);
		AnalyticsController.instance.BuildEvent("noMoreLives", "livesAdded", increase);
		AnalyticsController.instance.BuildEvent("noMoreLives", "coinsSpent", coinsSpent);
		AnalyticsController.instance.LogEvent("noMoreLives");
	}

	void onRefillButton() {
		BackendController.UserData userData = BackendController.instance.myUserData;
		int coins = userData.GetOrUpdateCoins();
		// Example with cost 200: a balance of 150 goes to the store branch and the popup stays
		// open; a balance of 250 adds 5 lives and leaves 50 coins.
		if (coins >= cost) {
			userData.GetOrUpdateLives(5, false);
			userData.GetOrUpdateCoins(-cost);

			AnalyticsController.instance.LogTransaction(cost, "Lives", "Lives", 5);
			DoAnalytics(5, cost);
			Hide();
		}
		else {
			// The two checks are independent, so if both controllers exist both store popups are
			// shown.
			if (TitleController.instance != null) {
				TitleController.instance.storePopup.Show();
			}
			if (GameplayController.instance != null) {
				GameplayController.instance.storePopup.Show();
			}
		}
	}


	void onWatchAdButton() {
		if (AdsController.instance.CanShowCoinsVideo("lives")) {
			// Lives are granted and the popup hidden only for a positive reward; otherwise it
			// stays open.
			AdsController.instance.ShowCoinsVideo(reward => {
				if (reward > 0) {
					BackendController.instance.myUserData.GetOrUpdateLives(Settings.livesPerVideoAd);

					DoAnalytics(Settings.livesPerVideoAd);
					Hide();
				}
			}, "lives");
		}
	}


	IEnumerator UpdateTimer() {
		while (true) {
			BackendController.UserData userData = BackendController.instance.myUserData;
			string dt = userData.GetAndUpdateTimeUntilNextLife();

			livesText.text = userData.GetOrUpdateLives().ToString();

			// An empty countdown is treated as full lives: both purchase buttons are hidden and
			// "FULL" is shown instead of a time.
			if (string.IsNullOrEmpty(dt)) {
				if (refillButton.gameObject.activeSelf) {
					refillButton.gameObject.SetActive(false);
				}
				if (watchAdButton.gameObject.activeSelf) {
					watchAdButton.gameObject.SetActive(false);
				}
				dt = "FULL";
			}
			else {
				if (! refillButton.gameObject.activeSelf) {
					refillButton.gameObject.SetActive(true);
				}
				// In this branch the ad button is only ever switched on, and only while a video
				// can be shown.
				if (!watchAdButton.gameObject.activeSelf && AdsController.instance.CanShowCoinsVideo(string.Empty)) {
					watchAdButton.gameObject.SetActive(true);
				}
			}
			timerText.text = dt;

			yield return new WaitForSeconds(0.5f);
		}
	}

	IEnumerator UpdateAdTimer() {
		while (true) {
			if (AdsController.instance.CanShowCoinsVideo("lives")) {
				if (adText != null) {
					adText.text = "FREE";
				}
				if (watchAdButton != null) {
					watchAdButton.interactable = true;
				}
			}
			else {
				string ts = AdsController.instance.GetTimeToShowCoinsVideo("lives");
				// An empty wait time leaves the previous text in place.
				if (adText != null && !string.IsNullOrEmpty(ts)) {
					adText.text = ts;
				}
				if (watchAdButton != null) {
					watchAdButton.interactable = false;
				}
			}

			yield return new WaitForSeconds(0.5f);
		}
	}

	/// <summary>
	/// Each activation starts both polling loops; OnDisable stops them and clears the handles so
	/// they are not stopped twice.
	/// </summary>
	void OnEnable() {
		timerTask = StartCoroutine(UpdateTimer());
		adTimerTask = StartCoroutine(UpdateAdTimer());
	}

	void OnDisable() {
		if (timerTask != null) {
			StopCoroutine(timerTask);
		}
		if (adTimerTask != null) {
			StopCoroutine(adTimerTask);
		}
		timerTask = null;
		adTimerTask = null;
	}

	void Start () {
		// Listeners are added once here and removed in OnDestroy, independent of the
		// enable/disable cycle that drives the coroutines.
		closeButton.onClick.AddListener(onCloseButton);
		refillButton.onClick.AddListener(onRefillButton);
		watchAdButton.onClick.AddListener(onWatchAdButton);
	}
	void OnDestroy () {
		closeButton.onClick.RemoveListener(onCloseButton);
		refillButton.onClick.RemoveListener(onRefillButton);
		watchAdButton.onClick.RemoveListener(onWatchAdButton);
	}
	void Update () {
	
	}
}
