/*
 * Runs an endless-mode end-of-run popup that offers to continue by paying coins or by watching a
 * rewarded video, or to close. Show stores a callback and fills the score labels with the current
 * endless score plus one. Each button handler passes true (continue) or false (close) to that
 * callback, logs one analytics event and hides the popup. While the popup is enabled, a coroutine
 * checks every half second whether the ad button should be enabled, relabelled or hidden. Whether
 * the ad was used is kept in PlayerPrefs under "DidUseEndlessAd" and read again in Start and
 * OnEnable.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EndlessPopup : MonoBehaviour
{
    public Button payButton;
    public Button adButton;
    public Text adText;
    public int cost;
    public Button closeButton;
    public Text scoreText1;
    public Text scoreText2;
    /// <summary>
    /// Set by Show and called with true when the player continues or false on close; every call
    /// site skips it when null.
    /// </summary>
    System.Action<bool> callback;
    Coroutine task;
    bool didUseAd;
    string scoreTemplate;

    public void Show(System.Action<bool> callback)
    {
        this.callback = callback;
        gameObject.SetActive(true);
        var myUserData = BackendController.instance.myUserData;
        myUserData.GetOrSetEndlessHighscore();
        long score = myUserData.GetEndlessScore();
        if (scoreText1 != null)
        {
            // Shows the next score, so a stored score of 41 displays "42".
            scoreText1.text = (score+1).ToString();
        }
        if (scoreText2 != null)
        {
            // Every "1" in the label's first text, kept as the template, is replaced, so a popup
            // shown again starts from the placeholder.
            if (scoreTemplate == null) scoreTemplate = scoreText2.text;
            scoreText2.text = scoreTemplate.Replace("1", (score+1).ToString());
        }
    }

    public void Hide()
    {
    	gameObject.SetActive(false);
    }

    void DoAnalytics(bool ad, bool coins)
    {
        AnalyticsController.instance.ResetEvent("endlessOver");
        AnalyticsController.instance.BuildEvent("endlessOver", "continueWithAd", ad);
        AnalyticsController.instance.BuildEvent("endlessOver", "continueWithCoins", coins);
        AnalyticsController.instance.LogEvent("endlessOver");
    }

    void OnPayButton()
    {
        var myUserData = BackendController.instance.myUserData;
        // The balance is read with a zero change first, so coins are only deducted when they cover
        // the cost.
        var userCoins = myUserData.GetOrUpdateCoins(0);
        if (userCoins >= cost)
        {
            myUserData.GetOrUpdateCoins(-cost);
            AnalyticsController.instance.LogTransaction(cost, "EndlessContinue", "EndlessContinue");

            if(callback != null)
            {
                callback(true);
            }

            DoAnalytics(false, true);
            Hide();
        }
        else
        {
            // With too few coins (say cost 50, balance 40), the popup stays open, the callback is
            // not called, and the store popup opens only if a GameplayController exists.
            if (GameplayController.instance != null)
            {
                GameplayController.instance.storePopup.Show();
            }
        }
    }

    void OnAdButton()
    {
        if (AdsController.instance.CanShowCoinsVideo("endless"))
        {
            AdsController.instance.ShowCoinsVideo((int reward) => {
                // Only a positive reward continues the run; a zero reward leaves the popup open
                // with nothing reported.
                if (reward > 0)
                {
                    // Persisting the flag keeps the ad button hidden on later shows, because
                    // OnEnable and Start reload it.
                    PlayerPrefs.SetInt("DidUseEndlessAd", 1);
                    didUseAd = true;

                    if(callback != null)
                    {
                        callback(true);
                    }

                    DoAnalytics(true, false);
                    Hide();
                }
            }, "endless");
        }
    }

    void OnCloseButton()
    {
        if (callback != null)
        {
            callback(false);
        }

        DoAnalytics(false, false);
        Hide();
    }

    /// <summary>
    /// Loops until OnDisable stops it; when no video is available and the time string is null or
    /// empty, the label keeps its previous text.
    /// </summary>
    IEnumerator UpdateAdTimer()
    {
        while (true)
        {
            if (AdsController.instance.CanShowCoinsVideo("endless"))
            {
                if (adText != null)
                {
                    adText.text = "FREE";
                }
                
                if (adButton != null)
                {
                    adButton.interactable = true;
                }
            }
            else
            {
                var timeStr = AdsController.instance.GetTimeToShowCoinsVideo("endless");
                if (adText != null)
                {
                    if (!string.IsNullOrEmpty(timeStr))
                    {
                        adText.text = timeStr;
                    }
                }
                
                if (adButton != null)
                {
                    adButton.interactable = false;
                }
            }

            // The used-ad flag decides visibility separately from interactability, so a used ad
            // hides the button even when a video is ready.
            if (didUseAd)
            {
                if (adButton != null)
                {
                    if(adButton.gameObject.activeSelf)
                        adButton.gameObject.SetActive(false);
                }
            }
            else
            {
                if(adButton != null)
                {
                    if(!adButton.gameObject.activeSelf)
                        adButton.gameObject.SetActive(true);
                }
            }

            yield return new WaitForSeconds(.5f);
        }
    }

    void OnEnable()
    {
        // Without an ad button no timer runs, and didUseAd is not reloaded here.
        if (adButton == null)
        {
            return;
        }

        didUseAd = PlayerPrefs.GetInt("DidUseEndlessAd", 0) > 0;

        task = StartCoroutine(UpdateAdTimer());
    }

    void OnDisable()
    {
        // Pairs with the start in OnEnable, so each enable has at most one polling loop.
        if (task != null)
        {
            StopCoroutine(task);
        }

        task = null;
    }

    void Start()
    {
        if (payButton != null)
        {
            payButton.onClick.AddListener(OnPayButton);
        }

        if (adButton != null)
        {
            adButton.onClick.AddListener(OnAdButton);
        }

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(OnCloseButton);
        }

        didUseAd = PlayerPrefs.GetInt("DidUseEndlessAd", 0) > 0;
    }

    void OnDestroy()
    {
        // Removes the same listeners Start added, checking each button for null in the same way.
        if (payButton != null)
        {
            payButton.onClick.RemoveListener(OnPayButton);
        }

        if (adButton != null)
        {
            adButton.onClick.RemoveListener(OnAdButton);
        }

        if (closeButton != null)
        {
            closeButton.onClick.RemoveListener(OnCloseButton);
        }
    }

	void Update()
	{
	}
}
