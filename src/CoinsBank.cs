/*
 * Shows the user's coin count and opens the store popup of whichever screen controller exists.
 * Start waits frame by frame until BackendController reports hasStarted. It then fills the label
 * and subscribes to user-data updates and ads-disabled events, and both refresh the count.
 * OnDestroy removes those subscriptions and the buy-button listener.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class CoinsBank : MonoBehaviour {

    public Text coinsText;
    public Button buyButton;

    public static CoinsBank instance;

    void UpdateCoins() {
        coinsText.text = BackendController.instance.myUserData.GetOrUpdateCoins().ToString();
    }

    void OnUserDataUpdated(BackendController.UserData d) {
        UpdateCoins();
    }

    /// <summary>
    /// Both checks run, so if the title and gameplay controllers both exist, both store popups are
    /// shown.
    /// </summary>
    void OnBuyButton() {
        if (TitleController.instance != null)
            TitleController.instance.storePopup.Show();

        if (GameplayController.instance != null)
            GameplayController.instance.storePopup.Show();
    }

    void OnAdsDisabled() {
        UpdateCoins();
    }

    void Awake() {
        instance = this;
    }

    // Use this for initialization
    IEnumerator Start () {

        while (!BackendController.instance.hasStarted) {
            yield return new WaitForEndOfFrame();
        }
        UpdateCoins();

        BackendController.instance.OnMyUserDataUpdated += OnUserDataUpdated;
        AdsController.instance.OnAdsDisabledEvent += OnAdsDisabled;
        buyButton.onClick.AddListener(OnBuyButton);
    } 

    void OnDestroy() {
        BackendController.instance.OnMyUserDataUpdated -= OnUserDataUpdated;
        AdsController.instance.OnAdsDisabledEvent -= OnAdsDisabled;
        buyButton.onClick.RemoveListener(OnBuyButton);
    }
	
	// Update is called once per frame
	void Update () {
	}
}
