using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The main menu: standard and endless play, and Facebook sign-in.
/// </summary>
public class TitleController : MonoBehaviour {

	public static TitleController instance;

	public Button standardButton;
	public Button endlessButton;
	public Button facebookButton;

	public StorePopup storePopup;
	public NoMoreLivesPopup noMoreLivesPopup;
	public RatePopup ratePopup;

	void Awake() {
		instance = this;
	}

	/// <summary>
	/// With no lives left the no-more-lives popup opens instead.
	/// </summary>
	void Play(GameplayController.Mode mode) {
		if (BackendController.instance.myUserData.GetOrUpdateLives() <= 0) {
			noMoreLivesPopup.Show();
			return;
		}

		GameplayController.mode = mode;
		GameplayController.beenInMainMenu = true;
		Application.LoadLevel("GameplayStandard");
	}

	void OnStandardButton() {
		Play(GameplayController.Mode.Standard);
	}

	void OnEndlessButton() {
		Play(GameplayController.Mode.Endless);
	}

	void OnFacebookButton() {
		if (FacebookController.instance.IsLoggedIn()) {
			BackendController.instance.LogoutFromFacebook();
		}
		else {
			FacebookController.instance.CallFBLogin();
		}
	}

	void Start() {
		standardButton.onClick.AddListener(OnStandardButton);
		endlessButton.onClick.AddListener(OnEndlessButton);
		facebookButton.onClick.AddListener(OnFacebookButton);

		// The popup decides itself whether it opens.
		ratePopup.Show();
	}

	void OnDestroy() {
		standardButton.onClick.RemoveListener(OnStandardButton);
		endlessButton.onClick.RemoveListener(OnEndlessButton);
		facebookButton.onClick.RemoveListener(OnFacebookButton);
	}
}
