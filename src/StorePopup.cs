/*
 * Opens as a panel and subscribes to each of its StoreButtons. A button with an app-store product
 * starts a purchase, and a paid purchase adds that button's coins and turns ads off. A
 * video-reward button adds its coins after a "coins" rewarded video pays out.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Coin packs bought in the app store, and free coins for a rewarded video. A paying player sees no
/// more ads.
/// </summary>
public class StorePopup : MonoBehaviour {

	public Button closeButton;
	public StoreButton[] storeButtons;

	public void Show() {
		gameObject.SetActive(true);
	}

	void Hide() {
		gameObject.SetActive(false);
	}

	void OnStoreButton(StoreButton button) {
		BackendController.UserData userData = BackendController.instance.myUserData;

		// A product id takes precedence. Without one, only a video-reward button whose "coins"
		// video wait is over does anything; otherwise the click is ignored.
		if (!string.IsNullOrEmpty(button.IAPProduct)) {
			IAPController.instance.Purchase(button.IAPProduct, (bool success) => {
				if (success) {
					userData.GetOrUpdateCoins(button.CoinsReward, true);
					// Ads are turned off only after a paid purchase, never for video coins.
					AdsController.instance.DisableAds();
				}
			});
		}
		else if (button.videoReward && AdsController.instance.CanShowCoinsVideo("coins")) {
			AdsController.instance.ShowCoinsVideo((int reward) => {
				if (reward > 0) {
					userData.GetOrUpdateCoins(button.CoinsReward, true);
				}
			}, "coins");
		}
	}

	void Start() {
		closeButton.onClick.AddListener(Hide);
		foreach (StoreButton b in storeButtons) {
			b.OnClick += OnStoreButton;
		}
	}

	void OnDestroy() {
		closeButton.onClick.RemoveListener(Hide);
		foreach (StoreButton b in storeButtons) {
			b.OnClick -= OnStoreButton;
		}
	}
}
