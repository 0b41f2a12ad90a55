using UnityEngine;
using System.Collections;
using UnityEngine.UI;

/// <summary>
/// Offers a booster for coins or for a rewarded video of its kind ("zoom" or "answer"), showing how
/// many uses are left. The callback gets true when the booster was paid for, false on close.
/// </summary>
public class BoosterPopup : MonoBehaviour {

	public Button payButton;
	public Button adButton;
	public Text adText;
	public Button closeButton;
	public Text remainingText;
	public int cost;

	private string adKind;
	private System.Action<bool> callback;
	private Coroutine task;

	public void Show(string adKind, int remaining, System.Action<bool> callback) {
		this.adKind = adKind;
		this.callback = callback;
		remainingText.text = remaining.ToString();
		gameObject.SetActive(true);
	}

	void Finish(bool result) {
		if (callback != null) {
			callback(result);
		}
		gameObject.SetActive(false);
	}

	/// <summary>
	/// With too few coins the gameplay store opens and the popup stays.
	/// </summary>
	void OnPayButton() {
		BackendController.UserData userData = BackendController.instance.myUserData;
		if (userData.GetOrUpdateCoins() >= cost) {
			userData.GetOrUpdateCoins(-cost);
			AnalyticsController.instance.LogTransaction(cost, "Booster", adKind);
			Finish(true);
		}
		else if (GameplayController.instance != null) {
			GameplayController.instance.storePopup.Show();
		}
	}

	void OnAdButton() {
		if (AdsController.instance.CanShowCoinsVideo(adKind)) {
			AdsController.instance.ShowCoinsVideo((int reward) => {
				if (reward > 0) {
					Finish(true);
				}
			}, adKind);
		}
	}

	void OnCloseButton() {
		Finish(false);
	}

	/// <summary>
	/// While the wait for the next video runs, the ad button shows the time left and can't be pressed.
	/// </summary>
	IEnumerator UpdateAdTimer() {
		while (true) {
			bool canShow = AdsController.instance.CanShowCoinsVideo(adKind);
			adText.text = canShow ? "FREE" : AdsController.instance.GetTimeToShowCoinsVideo(adKind);
			adButton.interactable = canShow;

			yield return new WaitForSeconds(0.5f);
		}
	}

	void OnEnable() {
		task = StartCoroutine(UpdateAdTimer());
	}

	void OnDisable() {
		if (task != null) {
			StopCoroutine(task);
		}
		task = null;
	}

	void Start() {
		payButton.onClick.AddListener(OnPayButton);
		adButton.onClick.AddListener(OnAdButton);
		closeButton.onClick.AddListener(OnCloseButton);
	}

	void OnDestroy() {
		payButton.onClick.RemoveListener(OnPayButton);
		adButton.onClick.RemoveListener(OnAdButton);
		closeButton.onClick.RemoveListener(OnCloseButton);
	}
}
