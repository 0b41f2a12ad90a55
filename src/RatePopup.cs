/*
 * Asks the player for a one-to-five star rating, at most once, tracked by a PlayerPrefs flag, and
 * only after they have a public profile and have viewed at least five questions. Any star grants
 * 100 coins and closes the popup; one to three stars open a prefilled support email, four or five
 * open a rating link, and the chosen count is logged as a "rateUs" event.
 */
using UnityEngine;
using UnityEngine.UI;

public class RatePopup : MonoBehaviour {
	public Button[] starButtons;


	/// <summary>
	/// Returns whether the popup opened; the flag is set on showing, not on a star tap, so the
	/// prompt is not offered again even if no star is chosen.
	/// </summary>
	public bool Show() {
		if (PlayerPrefs.GetInt("DidRateGame") > 0) {
			return false;
		}

		// Have user create a good public profile first
		if (BackendController.instance.myPublicProfile == null) {
			return false;
		}

		long numViewedQuestions = BackendController.instance.myUserData.GetOrUpdateViewedQuestionsEndless() + BackendController.instance.myUserData.GetOrUpdateViewedQuestionsStandard();
		// Example: 3 endless plus 2 standard views gives 5, which passes.
		if (numViewedQuestions < 5) {
			return false;
		}

		PlayerPrefs.SetInt("DidRateGame", 1);
		this.gameObject.SetActive(true);

		return true;
	}

	void OnLowStarButton() {
		BackendController.instance.myUserData.GetOrUpdateCoins(100, true);

		this.gameObject.SetActive(false);
		onSupportButton();
	}

	void OnHighStarButton() {
		BackendController.instance.myUserData.GetOrUpdateCoins(100, true);

		this.gameObject.SetActive(false);
		OpenRateURL();
	}

	void LogAnalyticsEvent(int stars) {
		AnalyticsController.instance.ResetEvent("rateUs");
		AnalyticsController.instance.BuildEvent("rateUs", "numStars", stars);
		AnalyticsController.instance.LogEvent("rateUs");
	}

	void On1Star() {
		OnLowStarButton();
		LogAnalyticsEvent(1);
	}
	void On2Star() {
		OnLowStarButton();
		LogAnalyticsEvent(2);
	}
	void On3Star() {
		OnLowStarButton();
		LogAnalyticsEvent(3);
	}
	void On4Star() {
		OnHighStarButton();
		LogAnalyticsEvent(4);
	}
	void On5Star() {
		OnHighStarButton();
		LogAnalyticsEvent(5);
	}


	void onSupportButton() {
		string userId = AnalyticsController.userId;
		string platform = AnalyticsController.platform;
		string os = AnalyticsController.os;
		string version = AnalyticsController.version;

		string emailaddress = "support@company.example";
		string subject = MyEscapeURL("Zoom Trivia Animals Feedback");

		string intro = "Help us improve the game and explain any issues below:";
		// Body lines are joined with CRLF and the whole body is escaped as one string.
		string body = MyEscapeURL("UserID: " + userId + "\r\nDevice: " + platform + "\r\nOS: " + os + "\r\nVersion: " + version + "\r\n\r\n" + intro + "\r\n\r\n");

		Application.OpenURL("mailto:" + emailaddress + "?subject="+subject+"&body="+body);
	}

	string MyEscapeURL (string url) {
		return WWW.EscapeURL(url).Replace("+","%20");
	}

	void OpenRateURL() {
		Application.OpenURL("http://links.example/rate");
	}


	void Start () {
		// Needs at least five buttons; element i maps to i+1 stars.
		starButtons[0].onClick.AddListener(On1Star);
		starButtons[1].onClick.AddListener(On2Star);
		starButtons[2].onClick.AddListener(On3Star);
		starButtons[3].onClick.AddListener(On4Star);
		starButtons[4].onClick.AddListener(On5Star);
	}
	void OnDestroy () {
		starButtons[0].onClick.RemoveListener(On1Star);
		starButtons[1].onClick.RemoveListener(On2Star);
		starButtons[2].onClick.RemoveListener(On3Star);
		starButtons[3].onClick.RemoveListener(On4Star);
		starButtons[4].onClick.RemoveListener(On5Star);
	}
	void Update () {
	
	}
}
