/*
 * Backs a store entry that forwards its Button click through the OnClick event with itself as
 * argument, so one listener can serve many entries. While enabled it runs at most one coroutine:
 * for an IAP product it polls until a display price exists and shows it; otherwise, for a video
 * reward, it keeps showing ad availability or the wait time.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class StoreButton : MonoBehaviour {
	public delegate void OnClickDelegate(StoreButton b);
	public event OnClickDelegate OnClick;

	/// <summary>
	/// When set, it takes precedence over videoReward in OnEnable.
	/// </summary>
	public string IAPProduct;
	public int CoinsCost;
	public int CoinsReward;
	public bool videoReward;
	public Text costText;
	public GameObject costGroup;
	public Text timerText;
	private Coroutine updateTask;


	void OnClickHandler() {
		if (OnClick != null) {
			OnClick(this);
		}
	}


	IEnumerator UpdateStorePrice() {
		string cost = IAPController.GetDisplayPriceFor(IAPProduct);
		// Retries once a second until a non-empty price arrives, then clears updateTask since the
		// loop has ended.
		while (string.IsNullOrEmpty(cost)) {
			cost = IAPController.GetDisplayPriceFor(IAPProduct);
			yield return new WaitForSeconds(1f);
		}

		if (costText != null) {
			costText.text = cost;
		}
		updateTask = null;
	}

	IEnumerator UpdateAds() {
		Button b = this.gameObject.GetComponent<Button>();
		while (true) {
			if (AdsController.instance.CanShowCoinsVideo("coins")) {
				if (costText != null) {
					costText.text = "+10 Free Coins";
				}
				// The button is clickable only while a video can be shown.
				if (b != null) b.interactable = true;
			}
			else {
				string ts = AdsController.instance.GetTimeToShowCoinsVideo("coins");
				if (costText != null && !string.IsNullOrEmpty(ts)) {
					costText.text = ts;
				}
				if (b != null) b.interactable = false;
			}
			yield return new WaitForSeconds(0.5f);
		}
	}


	void OnEnable() {
		Button b = this.gameObject.GetComponent<Button>();
		if (b != null) b.onClick.AddListener(OnClickHandler);

		if (!string.IsNullOrEmpty(IAPProduct)) {
			updateTask = StartCoroutine(UpdateStorePrice());
		}
		else if (videoReward) {
			updateTask = StartCoroutine(UpdateAds());
		}
	}
	void OnDisable() {
		Button b = this.gameObject.GetComponent<Button>();
		// Removing the listener here keeps repeated enable/disable cycles from stacking duplicate
		// handlers.
		if (b != null) b.onClick.RemoveListener(OnClickHandler);

		if (updateTask != null) {
			StopCoroutine(updateTask);
			updateTask = null;
		}
	}

	void Update () {

	}
}
