/*
 * Signs the player in through FacebookSignIn and keeps the token, user id and first name of a
 * successful sign-in. It then raises LoginEvent with the outcome and token for its listeners.
 * Logout hands the token back to FacebookSignIn and clears all three values.
 */
using UnityEngine;

/// <summary>
/// Facebook sign-in. LoginEvent tells BackendController, which links the account to its gamer.
/// </summary>
public class FacebookController : MonoBehaviour {

	public static FacebookController instance;

	public static string myFirstName;

	public event System.Action<bool, string> LoginEvent;

	private string accessToken;
	private string userId;

	void Awake() {
		instance = this;
		DontDestroyOnLoad(gameObject);
	}

	public void CallFBLogin() {
		FacebookSignIn.Login((bool success, string token, string id, string firstName) => {
			if (success) {
				accessToken = token;
				userId = id;
				myFirstName = firstName;
			}
			// LoginEvent fires on failure too, with whatever token came back. A failed sign-in
			// keeps the values of any account signed in earlier.
			if (LoginEvent != null) {
				LoginEvent(success, token);
			}
		});
	}

	public void CallFBLogout() {
		FacebookSignIn.Logout(accessToken);
		accessToken = null;
		userId = null;
		myFirstName = null;
	}

	public bool IsLoggedIn() {
		// Being signed in means only that a non-empty token is held, so it ends when CallFBLogout
		// clears the token.
		return !string.IsNullOrEmpty(accessToken);
	}

	public string GetAccessToken() {
		return accessToken;
	}

	/// <summary>
	/// "unknown" when nobody is signed in.
	/// </summary>
	public string GetUserId() {
		return IsLoggedIn() ? userId : "unknown";
	}

	public string GetPhotoURLForUser(string id) {
		return "https://graph.facebook.com/" + id + "/picture?type=large";
	}
}
