/*
 * Runs a persistent Unity singleton for a trivia game: it loads and refreshes the question set,
 * chooses and preloads questions, keeps player data in step between PlayerPrefs and a GameUp
 * datastore, and handles anonymous and Facebook logins. Start loads questions from a downloaded
 * CSV, or else from the bundled one, then checks the content host for a newer version, creates the
 * profile and user data, and logs in. Login runs _Login or _LoginWithFacebook and then LoadMy,
 * which reads each record from PlayerPrefs and merges the server copy into it. SaveMy writes
 * PlayerPrefs first and then the datastore. The nested PublicProfile, UserData and Question
 * classes reach this controller through the static instance, so they need it to exist.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Facebook.MiniJSON;
using System.IO;
using UnityEngine.UI;

using GameUp;

/// <summary>
/// Awake keeps one copy of this component, and that copy survives scene loads. The session, the
/// question table and the player records all live on this single object.
/// </summary>
public class BackendController : MonoBehaviour {

	/// <summary>
	/// Set in Awake and used everywhere, including by the nested data classes, to reach the one
	/// live controller.
	/// </summary>
	public static BackendController instance;

	/// <summary>
	/// Set to true once the first Login from Start has finished, whether that login succeeded or
	/// failed.
	/// </summary>
	private bool _hasStarted = false;

	/// <summary>
	/// Callback types for changes to the controller's own profile and user data. UpdatedEvent calls
	/// them only for the controller's own objects, never for other players' profiles.
	/// </summary>
	public delegate void MyProfileUpdated(PublicProfile p);
	public delegate void MyUserDataUpdated(UserData p);
	public delegate void PlayerDataLoadedEventHandler();

	public MyProfileUpdated OnMyProfileUpdated;
	public MyUserDataUpdated OnMyUserDataUpdated;

	/// <summary>
	/// Raised by LoadMy after both records have been loaded and merged, before LoadMy's own
	/// callback runs.
	/// </summary>
	public event PlayerDataLoadedEventHandler PlayerDataLoadedEvent;

	/// <summary>
	/// Holds the result of the last login step, read through IsLoggedIn. Pause and quit use it to
	/// decide whether to save.
	/// </summary>
	private bool _IsLoggedIn = false;

	// logging in busy
	private bool LoginBusy = false;

	public PublicProfile myPublicProfile;

	public UserData myUserData;




	/// <summary>
	/// These flags are set while a datastore write is in flight. A save that starts during one
	/// still updates PlayerPrefs, but it skips the remote write and reports false.
	/// </summary>
	private bool savingUserData = false;
	private bool savingPublicProfile = false;

	// Bundled questions CSV
	public TextAsset questionsCSV;

	/// <summary>
	/// All parsed questions, keyed by their "#" column. A question loaded later with the same
	/// number replaces the earlier one.
	/// </summary>
	private Dictionary<int, Question> questionsByNumber = new Dictionary<int, Question>();

	/// <summary>
	/// Holds one question that is already prepared, with its area, so that GetRandomQuestion can
	/// hand it out at once. It is null while nothing is cached.
	/// </summary>
	private Question nextQuestion = null;
	private string nextArea = null;

	/// <summary>
	/// The GameUp session. It stays null until _Login sets it, and every datastore call fails
	/// softly while it is null.
	/// </summary>
	private SessionClient session;





	void Awake() {

		// Any second copy, for example one in a scene that is loaded again, destroys its own
		// GameObject and does no more setup.
		if (instance!=null && instance!=this) {
			Destroy(gameObject);
			return;
		}

		instance = this;
		DontDestroyOnLoad(gameObject);

		// Seeds Unity's random generator from the current tick count, reduced to the range 0 to
		// 99999.
		UnityEngine.Random.seed = (int)(System.DateTime.Now.Ticks % 100000);


	}

	public bool hasStarted {
		get {
			return _hasStarted;
		}
	}



	/// <summary>
	/// The profile and user data are created before Login because _Login reads playerId and LoadMy
	/// merges into both objects.
	/// </summary>
	void Start() {

		FacebookController.instance.LoginEvent += OnFacebookLoginEvent;

		// Load previously downloaded questions
		if (!LoadQuestionsFromUpdatedCSV()) {

			// Fallback
			Debug.LogWarning("Loading bundled XML questions.");

			LoadQuestionsFromCSV();
		} else {
			Debug.LogWarning("Skipped loading bundled questions - found newer version stored.");
		}

		// Fetch new questions from the content host
		string questionCSVVersion = GetQuestionCSVVersion();
		// The fetch callback runs at least one frame later, after the coroutine yields for its
		// download, so myUserData already exists when GetRandomQuestion runs. A null callback only
		// prepares the next question in the background.
		FetchNewQuestionsFromContentHost((bool hasNewQuestions) => {


			if (hasNewQuestions) {
				Debug.LogWarning("Finished download of updated XML files. Reloading questions.");

				// Reload new questions into memory
				if (!LoadQuestionsFromUpdatedCSV()) {
					PlayerPrefs.SetString("QuestionXMLVersion", questionCSVVersion);
				}

			}

			// Draw next question
			GetRandomQuestion(null);


		});

		myPublicProfile = new PublicProfile();
		myUserData = new UserData();

		_StartBackend();

		// hasStarted becomes true once login has finished, whatever the result.
		Login((bool success) => {

			_hasStarted = true;

			Debug.Log("Login result: "+success);


		});

	}


	/// <summary>
	/// Unsubscribes from the Facebook login event. The null check covers the Facebook controller
	/// being destroyed first when the app shuts down.
	/// </summary>
	void OnDestroy() {

		if (FacebookController.instance != null) {
			FacebookController.instance.LoginEvent -= OnFacebookLoginEvent;
		}

	}



	/// <summary>
	/// A successful Facebook login with a token runs Login again. Login now takes the Facebook
	/// branch, which links or switches accounts, and afterwards the display name is set to the
	/// Facebook first name. A failed login or an empty token unlinks Facebook from the backend
	/// account instead.
	/// </summary>
	void OnFacebookLoginEvent (bool success, string token)
	{

		if(success && !string.IsNullOrEmpty(token)) {
			this.Login((bool loginSuccess) => {


				// Update display name
				if (!string.IsNullOrEmpty(FacebookController.myFirstName)) {

					 
					BackendController.instance.myPublicProfile.ChangeDisplayName(FacebookController.myFirstName);

				}

			});
		} else {
			_LogoutFromFacebook();
		}

	}




	void Update() {

	}



	/// <summary>
	/// Saves when the app is paused and the player is logged in. Mobile platforms may end a paused
	/// app without calling OnApplicationQuit.
	/// </summary>
	void OnApplicationPause(bool pauseStatus) {


		if (pauseStatus) {

			// Save before pause
			if (IsLoggedIn) {

				SaveMy(null);


			}

		}

	}

	void OnApplicationQuit() {

		// Save before quit
		if (IsLoggedIn) {

			SaveMy(null);


		}

	}

	public bool IsLoggedIn {
		get {
			return _IsLoggedIn;
		}
	}




	/// <summary>
	/// Only one login may run at a time. A call made while another is busy gets false at once and
	/// does not show the loading gate. The Facebook state decides the path: anonymous _Login, or
	/// _LoginWithFacebook, which needs a session from an earlier anonymous login. Both paths then
	/// run LoadMy. IsLoggedIn takes the login result, not the load result. The busy flag and the
	/// loading gate are cleared only in the final callback.
	/// </summary>
	public void Login(System.Action<bool> callback) {

		if (LoginBusy) {
			Debug.LogError("Calling Login(), but still busy!");
			if (callback != null) {
				callback(false);
			}
			return;
		}

		LoadingGate.Show();

		LoginBusy = true;

		if (!FacebookController.instance.IsLoggedIn()) {
			
			_Login ((bool result) => {

				LoadMy((bool success) => {

					_IsLoggedIn = result;

					LoginBusy = false;

					LoadingGate.Hide();

					if (callback != null) {
						callback(_IsLoggedIn);
					}

				});
			});

		} else {
			// The Facebook path checks session itself and fails when no anonymous session exists
			// yet.
			_LoginWithFacebook(FacebookController.instance.GetAccessToken(), (bool result) => {
				LoadMy((bool success) => {

					_IsLoggedIn = result;

					LoadingGate.Hide();

					LoginBusy = false;

					if (callback != null) {
						callback(_IsLoggedIn);
					}

				});
			});
		}

	}

	/// <summary>
	/// Unlinks Facebook from the backend account first, then logs out of the Facebook SDK.
	/// </summary>
	public void LogoutFromFacebook() {

		_LogoutFromFacebook();

		FacebookController.instance.CallFBLogout();
	}

	/// <summary>
	/// Reads player_id from the local profile, which starts as the analytics user id and is
	/// replaced by the server value on merge. Returns "unknown" only when no profile object exists
	/// yet.
	/// </summary>
	public string playerId {
		get {
			if (myPublicProfile == null) {
				return "unknown";
			}

			return (myPublicProfile.data["player_id"] as string);

		}
	}

	/// <summary>
	/// Loads user data and then the profile, one after the other, and raises each record's update
	/// event after its merge. The callback gets true only when both server fetches returned a
	/// record. A missing remote record or a missing session gives false, but the PlayerPrefs copies
	/// are still applied.
	/// </summary>
	public void LoadMy(System.Action<bool> callback) {

		LoadUserData((bool result1) => {

			myUserData.UpdatedEvent();

			LoadPublicProfile((bool result2) => {

				myPublicProfile.UpdatedEvent();

				if (PlayerDataLoadedEvent != null) {
					PlayerDataLoadedEvent();
				}

				if (callback != null) {
					callback(result1 && result2);
				}
			});
		});

	}
	/// <summary>
	/// Saves user data and then the profile. The callback gets true only when both datastore writes
	/// succeeded.
	/// </summary>
	public void SaveMy(System.Action<bool> callback = null) {

		SaveUserData((bool result1, string key1) => {
			SavePublicProfile((bool result2, string key2) => {

				if (callback != null) {
					callback(result1 && result2);
				}

			});
		});

	}


	/// <summary>
	/// The PlayerPrefs copy is applied first, so the player sees local values even when the server
	/// cannot be reached. The server copy is then merged on top through UserData.Merge.
	/// </summary>
	private void LoadUserData(System.Action<bool> callback) {

		string data = PlayerPrefs.GetString("userdata", string.Empty);

		myUserData.Deserialize(data);

		// Update from server
		_GetMyUserData((UserData remote) => {


			Debug.Log("Got my user data. Merging...");

			myUserData.Merge(remote);
		
			if (callback != null) {
				callback(remote!=null);
			}

		});

	}
	/// <summary>
	/// PlayerPrefs is always written, even when the remote write is skipped because one is already
	/// in flight.
	/// </summary>
	private void SaveUserData(System.Action<bool, string> callback) {

		string data = myUserData.Serialize();

		PlayerPrefs.SetString("userdata", data);

		if (!savingUserData) {
			
			savingUserData = true;

			_SaveMyUserData(myUserData, (bool success, string key) => {
				savingUserData = false;

				if (callback != null) {
					callback(success, key);
				}
			});
		} else {
			if (callback != null) {
				callback(false, null);
			}
		}

	}



	/// <summary>
	/// Works the same way as LoadUserData: the local JSON is applied first, then the server profile
	/// is merged on top. Merging into a PublicProfile only changes player_id and facebook_id.
	/// </summary>
	private void LoadPublicProfile(System.Action<bool> callback) {

		string data = PlayerPrefs.GetString("publicprofile", string.Empty);

		myPublicProfile.Deserialize(data);

		// Update from server
		_GetMyProfile((PublicProfile remote) => {

			Debug.Log("Got my public profile. Merging...");

			myPublicProfile.Merge(remote);
		

			if (callback != null) {
				callback(remote!=null);
			}
		});

	}
	/// <summary>
	/// Works the same way as SaveUserData, with its own in-flight flag, so a profile save and a
	/// user data save can run at the same time.
	/// </summary>
	private void SavePublicProfile(System.Action<bool, string> callback) {

		string data = myPublicProfile.Serialize();

		PlayerPrefs.SetString("publicprofile", data);

		if (!savingPublicProfile) {
			
			savingPublicProfile = true;

			_SaveMyProfile(myPublicProfile, (bool success, string key) => {
				savingPublicProfile = false;

				if (callback != null) {
					callback(success, key);
				}
			});

		} else {
			if (callback != null) {
				callback(false, null);
			}
		}

	}


	/// <summary>
	/// Other players' profiles, keyed by player id and shared by all instances because the field is
	/// static. _GetProfile also fills it.
	/// </summary>
	private static Dictionary<string, PublicProfile> publicProfileCache = new Dictionary<string, PublicProfile>();

	public void ClearPublicProfileCache() {
		publicProfileCache.Clear();
	}

	/// <summary>
	/// A cached entry is returned without a server call. A null result is cached as well, so a
	/// player who was not found stays null until ClearPublicProfileCache runs.
	/// </summary>
	public void LoadOtherPublicProfile(string id, System.Action<PublicProfile> callback) {

		if (publicProfileCache.ContainsKey(id)) {
			if (callback != null) {
				callback(publicProfileCache[id]);
			}
			return;
		}

		// Update from server
		_GetProfile(id, (PublicProfile remote) => {

			Debug.Log("Got other public profile.");

			publicProfileCache[id] = remote;


			if (callback != null) {
				callback(remote);
			}
		});


	}

	/// <summary>
	/// Returns null for numbers that were not loaded, instead of throwing.
	/// </summary>
	public Question GetQuestionByNumber(int n) {

		if (questionsByNumber.ContainsKey(n)) {
			return questionsByNumber[n];
		}

		return null;
	}

	/// <summary>
	/// Merges the bundled CSV into the question table. When the field is empty it does nothing.
	/// </summary>
	public void LoadQuestionsFromCSV() {

		if (questionsCSV == null) {
			return;
		}

		var list = _LoadQuestionsFromCSV(questionsCSV.text);
		foreach (var pair in list) {
			questionsByNumber[pair.Key] = pair.Value;

		}

	}

	/// <summary>
	/// Reads the CSV that FetchNewQuestionsFromContentHost saved under the same file name. It
	/// returns false when the file is missing or empty, or when parsing throws, and the caller then
	/// falls back to the bundled CSV. Questions parsed before an exception stay out of the table,
	/// because the table is only filled after parsing completes.
	/// </summary>
	private bool LoadQuestionsFromUpdatedCSV() {


		var text = LoadTextFromFile("zoomtriviaanimalsquestions.csv");

		if (!string.IsNullOrEmpty(text)) {

			try {
				Debug.LogWarning("Loading questions from saved CSV: zoomtriviaanimalsquestions.csv");
				var list = _LoadQuestionsFromCSV(text);
				foreach (var pair in list) {
					questionsByNumber[pair.Key] = pair.Value;
				}
				return true;
			} catch (Exception exc) {
				Debug.LogError("Exception parsing downloaded CSV for zoomtriviaanimalsquestions.csv: "+exc.Message);
				return false;
			}

		} else {
			return false;
		}


	}



	/// <summary>
	/// Groups CSV rows into questions. A row with a non-empty "Image URL" starts a new question,
	/// and the rows after it with an empty URL add more areas to that question. For example, rows A
	/// (URL set), B (empty), C (URL set) give two questions, one built from [A, B] and one from
	/// [C]. Questions that fail the valid check are dropped without a message. Returns null for
	/// empty text.
	/// </summary>
	public static Dictionary<int, Question> _LoadQuestionsFromCSV(string text) {

		if (string.IsNullOrEmpty(text)) {
			return null;
		}

		var lines = ParseCSV(text);
		if (lines == null) {
			Debug.LogError("_LoadQuestionsFromCSV: null parsed CSV!");
			return null;
		}

		var questionsByNumber = new Dictionary<int, Question>();


		var questionLines = new List<Dictionary<string, string>>();

		int n = 0;
		foreach (var line in lines) {

			// Rows without this column cannot be grouped and are skipped. The counter n only
			// counts rows that were added, so the entry number in the message is approximate.
			if (!(line.ContainsKey("Image URL"))) {
				Debug.LogError("Missing Image URL key in parsed CSV entry #"+n);
				continue;
			}

			// A new image URL closes the rows gathered so far into one question. The test on the
			// count keeps the first row of the file from producing an empty question.
			if ( !string.IsNullOrEmpty(line["Image URL"]) && (questionLines.Count > 0)) {
				// Create question and add to dictionary
				var q = new Question(questionLines);
				// Question's constructor has already read the rows, so the list can be reused for
				// the next group.
				questionLines.Clear();

				if (q.valid) {
					questionsByNumber[q.number] = q;
				}

			}

			if (line.Count > 0) {
				// Append to current question
				questionLines.Add(line);
				n++;
			}


		}

		// Finish
		if (questionLines.Count > 0) {
			var q = new Question(questionLines);
			if (q.valid) {
				questionsByNumber[q.number] = q;
			}

		}

		return questionsByNumber;
	}

	/// <summary>
	/// Downloads the version text first and fetches the CSV only when the trimmed version differs
	/// from the one stored. Text that contains "html", such as an error page, is not treated as a
	/// version. The callback gets true only after the CSV has been saved to disk and its version
	/// stored. Any other outcome gives false and leaves the stored version as it was.
	/// </summary>
	private void FetchNewQuestionsFromContentHost(System.Action<bool> callback) {

		// Check if content version has changed first
		LoadTextFromURL(Settings.contentHost+"zoomtriviaanimalsquestionversion.txt", (string vUrl, string v) => {

			Debug.LogWarning("Remote CSV question version: "+v+" and local: "+BackendController.GetQuestionCSVVersion());

			if (!string.IsNullOrEmpty(v) && !v.Trim().Equals(GetQuestionCSVVersion()) && v.IndexOf("html") < 0) {

				// Download new version of CSV

				LoadTextFromURL(Settings.contentHost+"zoomtriviaanimalsquestions.csv", (string url, string csv) => {

					if (!string.IsNullOrEmpty(csv)) {

						// The file name is the last path segment of the URL, which matches the
						// name LoadQuestionsFromUpdatedCSV reads.
						string[] url_split = url.Split('/');
						string filename = url_split[url_split.Length-1];

						bool success = SaveTextToFile(csv, filename);
						if (success) {

							Debug.LogWarning("Saved questions CSV file: "+filename);

							// Store the CSV version in player prefs
							PlayerPrefs.SetString("QuestionXMLVersion", v.Trim());




							if (callback != null) {
								callback(true);
							}
							return;
						} 

					}

					// callback
					if (callback != null) {
						callback(false);
					}



				});
			} else {
				if (callback != null) {
					callback(false);
				}
			}
		});

	}

	/// <summary>
	/// The stored question version, or "1" when none has been saved yet.
	/// </summary>
	public static string GetQuestionCSVVersion() {
		return PlayerPrefs.GetString("QuestionXMLVersion", "1");
	}





	/// <summary>
	/// Chooses a question and an area and calls back only after the question's image is loaded. In
	/// standard mode, while fewer questions have been solved than Settings.firstQuestions holds, a
	/// fixed sequence is used: with 2 solved, the player gets firstQuestions[2] and firstAreas[2].
	/// Otherwise a cached prepared question is handed out first. After that a random question the
	/// player has not seen recently, with a random unseen area, is prepared either for the caller
	/// or for the cache. When the image fails to load, the choice is made again.
	/// </summary>
	public void GetRandomQuestion(System.Action<Question, string> callback, bool endlessMode = false) {

		// First fetch first-time questions



		if (!endlessMode) {

			// The count only rises when GetOrUpdateViewedQuestionsStandard is called with a solved
			// question, so an unsolved intro question is offered again.
			long number_viewed = myUserData.GetOrUpdateViewedQuestionsStandard();

			if (number_viewed < Settings.firstQuestions.Length) {

				if (callback != null) {
					Question _q = questionsByNumber[ (int)Settings.firstQuestions[number_viewed] ];
					string _area = Settings.firstAreas[number_viewed];

					AddRecentlyViewedQuestion(_q, _area);

					_q.Prepare((bool success) => {
						if (callback != null) {
							callback(_q, _area);
						}
					});

				}
				return;
			}


		}





		// Check if next question is prepared
		if (nextQuestion != null) {

			// Give cached question
			if (callback != null) {

				AddRecentlyViewedQuestion(nextQuestion, nextArea);

				callback(nextQuestion, nextArea);
			}

			// The caller has been served, so the preparation below only refills the cache.
			callback = null;

			// Empty cache
			nextQuestion = null;

		}

		// Shuffle question
		var possibleQuestionNumbers = new List<int>(questionsByNumber.Keys);

		foreach (var viewedNumber in GetRecentlyViewedQuestions()) {
			if (possibleQuestionNumbers.Contains(viewedNumber)) {
				possibleQuestionNumbers.Remove(viewedNumber);
			}
		}

		if (possibleQuestionNumbers.Count <= 0) {
			// Clear all recently viewed; reset and start again
			ClearRecentlyViewedQuestions();
			possibleQuestionNumbers = new List<int>(questionsByNumber.Keys);
		}

		int questionNumberIndex = UnityEngine.Random.Range(0, possibleQuestionNumbers.Count);
		// Areas are filtered the same way, per question, with their own recent list that is reset
		// once each area has been used.
		var q = questionsByNumber[possibleQuestionNumbers[questionNumberIndex]];

		var possibleAreas = new List<string>(q.areas.Keys);

		foreach (var viewedArea in GetRecentlyViewedAreas(q)) {
			if (possibleAreas.Contains(viewedArea)) {
				possibleAreas.Remove(viewedArea);
			}
		}

		if (possibleAreas.Count <= 0) {
			// Clear all recently viewed; reset and start again
			ClearRecentlyViewedAreas(q);
			possibleAreas = new List<string>(q.areas.Keys);
		}


		int areaIndex = UnityEngine.Random.Range(0, possibleAreas.Count);
		string area = possibleAreas[areaIndex];


		// Prepare
		q.Prepare((bool success) => {

			if (success) {

				// Store in next desired question
				nextQuestion = q;
				// The choice is stored in the cache first. When a caller is waiting, it is then
				// handed out, the cache is cleared, and a recursive call with no callback prepares
				// the next question in the background.
				nextArea = area;

				// Give question
				if (callback != null) {

					AddRecentlyViewedQuestion(nextQuestion, nextArea);

					callback(nextQuestion, nextArea);
					callback = null;

					// Remove cache
					nextQuestion = null;

					// Prepare new one in the background for next
					GetRandomQuestion(null);
				}
			} else {
				// Retry
				GetRandomQuestion(callback, endlessMode);
			}
		});

	}

	/// <summary>
	/// Parses the "recentQuestions" PlayerPrefs string of numbers, each followed by a semicolon,
	/// such as "3;7;" for questions 3 and 7. Empty pieces, such as the one after the final
	/// semicolon, are skipped.
	/// </summary>
	private int[] GetRecentlyViewedQuestions() {
		var list = new List<int>();

		var rawViewedQuestions = PlayerPrefs.GetString("recentQuestions", string.Empty);
		if (!string.IsNullOrEmpty(rawViewedQuestions)) {
			var rawNumbers = rawViewedQuestions.Split(';');
			foreach (var rawNumber in rawNumbers) {
				if (string.IsNullOrEmpty(rawNumber)) {
					continue;
				}
				list.Add(int.Parse(rawNumber));
			}
		}

		return list.ToArray();
	}

	/// <summary>
	/// Areas used for one question are stored under a key that includes the question number, such
	/// as "recentAreas-12", in the same semicolon format.
	/// </summary>
	private string[] GetRecentlyViewedAreas(Question q) {
		var list = new List<string>();

		var rawViewedAreas = PlayerPrefs.GetString("recentAreas-"+q.number);
		if (!string.IsNullOrEmpty(rawViewedAreas)) {
			var rawAreas = rawViewedAreas.Split(';');
			foreach (var rawArea in rawAreas) {
				if (string.IsNullOrEmpty(rawArea)) {
					continue;
				}
				list.Add(rawArea);
			}
		}

		return list.ToArray();
	}

	/// <summary>
	/// Adds the question number and its area to their recent lists without duplicates, then writes
	/// both lists back. Every separator has a trailing semicolon, so adding 9 to "3;7;" gives
	/// "3;7;9;".
	/// </summary>
	private void AddRecentlyViewedQuestion(Question q, string area) {
		var list = new List<int>(GetRecentlyViewedQuestions());
		if (!list.Contains(q.number)) {
			list.Add(q.number);
		}

		string rawList = string.Empty;
		foreach (var num in list) {
			rawList += num+";";
		}

		PlayerPrefs.SetString("recentQuestions", rawList);

		var list2 = new List<string>(GetRecentlyViewedAreas(q));

		if (!list2.Contains(area)) {
			list2.Add(area);
		}


		string rawList2 = string.Empty;
		foreach (var area2 in list2) {
			rawList2 += area2+";";
		}

		PlayerPrefs.SetString("recentAreas-"+q.number, rawList2);

	}

	private void ClearRecentlyViewedQuestions() {
		PlayerPrefs.SetString("recentQuestions", string.Empty);
	}

	private void ClearRecentlyViewedAreas(Question q) {
		PlayerPrefs.SetString("recentAreas-"+q.number, string.Empty);
	}



	/// <summary>
	/// Splits text on newlines and treats the first non-empty line as headers, so a blank first
	/// line makes the next line the header row. Each later row becomes a dictionary from header to
	/// value. A row with fewer columns than headers is logged and dropped, and extra columns are
	/// ignored. Lines are trimmed, which also removes the carriage return of Windows line endings.
	/// </summary>
	public static List<Dictionary<string, string>> ParseCSV(string t) {

		List<Dictionary<string, string>> questionCSV = new List<Dictionary<string, string>>();

		// Split input by lines
		string[] csvlines = t.Split( '\n' );

		// Iterate all csv input lines					


		List<string> headers = new List<string>();

		for( int line = 0; line < csvlines.Length; line++ ) {

			// Trimming also removes spaces around the line, so the first and last fields lose
			// their outer spaces, while inner fields keep theirs.
			string l = csvlines[line].Trim();

			if (l.Length <= 0) {
				continue;
			}

			// Split line with .csv format

			bool quoted = false;
			string field = string.Empty;
			List<string> columns = new List<string>();


			// Iterate all characters in line
			for( int i = 0; i < l.Length; i++ ) {

				int quoteCount = 0;
				// Catch quotation mark
				while ( (i<l.Length) && (l[i]=='"') ){
					// The loop consumes a run of quotes, so i may end up at the line's length. The
					// checks below compare i with l.Length for that reason.
					quoteCount++;
					i++; // Move to next
				}

				// An odd run of quotes switches quoted mode, and each pair in the run adds one
				// literal quote. So "" inside a quoted field gives a single quote character.
				if (quoteCount > 0 && quoteCount % 2 > 0) {
					quoted = !quoted;
					quoteCount--;
				}

				for (int q=0; q<quoteCount/2; q++) {
					field += '"';
				}

				// When the quote run reaches the end of the line, the field is closed here. In
				// that case i is past the last character, so the check below does not add it a
				// second time.
				if ((i < l.Length)) {
					if ((l[i]==',') && (!quoted)) {

						columns.Add(field);
						field = string.Empty;

					} else {

						// Append character
						field = field + l[i];
					}
				} else {
					columns.Add(field);
					field = string.Empty;
				}

				// Append last column
				if ( i == (l.Length-1)  ) {
					columns.Add(field);
				}



			}


			// First line is the header
			if (line == 0) {
				headers.AddRange(columns);
			} else {
				// Build dictionary

				bool everything_ok = true;

				Dictionary<string, string> dict = new Dictionary<string, string>();
				for (int col=0; col<headers.Count; col++) {

					if (col >= columns.Count) {
						everything_ok = false;
						break;
					}


					string key = headers[col];
					string val = columns[col];

					dict[key] = val;
				}

				// Append dictionary to list
				if (everything_ok) {
					questionCSV.Add(dict);
					
				} else {

					Debug.LogError("Wrong value count in CSV line "+line);

				}

			}

			columns.Clear();

		}

		// Return Dictionary

		return questionCSV;


	}





	// LOAD pictures from url
	private static Dictionary<string, _CachedTextureData> _loadedPictures = new Dictionary<string, _CachedTextureData>();
	/// <summary>
	/// Cached image data is kept as PNG bytes with the texture's size and format, instead of the
	/// live Texture2D. Each cache hit decodes the bytes into a new texture.
	/// </summary>
	class _CachedTextureData {
		public int width;
		public int height;
		public TextureFormat format;
		public byte[] rawData;
	}




	/// <summary>
	/// When the URL is cached, the coroutine waits one frame and then builds a texture from the
	/// stored PNG bytes. Otherwise it downloads the image, caches it when asked to, and passes the
	/// texture on, or null when the download failed, together with the URL.
	/// </summary>
	IEnumerator _LoadPictureFromURL(string _url, Action<string, Texture2D> callback, bool cache = true) {

		// Check cache
		if (_loadedPictures.ContainsKey(_url)) {

			yield return null;




			var data = _loadedPictures[_url];

			// Decompress and load
			Texture2D tex = new Texture2D(data.width, data.height, data.format, false);
			tex.LoadImage(data.rawData);
			tex.Apply();

			if (callback != null) {
				callback(_url, tex);
			}


			yield break;

		}


		Debug.Log("Downloading image: "+_url);

		WWW www = new WWW(_url);
		yield return www;

		Texture2D texture = null;
		string error = www.error;


		if (string.IsNullOrEmpty(error)) {
			// LoadImageIntoTexture replaces the 256 by 256 starting size with the size of the
			// downloaded image.
			texture = new Texture2D(256,256, TextureFormat.RGB24, false);
			www.LoadImageIntoTexture (texture);


			if (texture != null) {



						if (cache) {

							// Reset cache if full
							if (_loadedPictures.Count > 50) {
								_loadedPictures.Clear();
							}

							// Store in cache

				var data = new _CachedTextureData();
				data.width = texture.width;
				data.height = texture.height;
				data.format = texture.format;
				data.rawData = texture.EncodeToPNG();
				_loadedPictures[_url] = data;
			}

		}






		}

		Debug.Log("Download result: "+(string.IsNullOrEmpty(error) ? "OK" : error));


		if (callback != null) {
			callback(_url, texture);
		}



	}


	/// <summary>
	/// Runs the coroutine on the singleton, so it works even when called on another component of
	/// this type.
	/// </summary>
	public void LoadPictureFromURL(string _url, Action<string, Texture2D> callback, bool cache = true) {
		instance.StartCoroutine(instance._LoadPictureFromURL(_url, callback, cache));
	}



	/// <summary>
	/// Passes the text, or null on a download error, to the callback together with the URL that was
	/// requested. FetchNewQuestionsFromContentHost uses that URL to name the saved file.
	/// </summary>
	public void LoadTextFromURL(string _url, Action<string, string> callback) {
		instance.StartCoroutine(instance._LoadTextFromURL(_url, callback));
	}

	IEnumerator _LoadTextFromURL(string _url, Action<string, string> callback) {
		WWW www = new WWW(_url);
		yield return www;
		// A failed download hands on null, not the error page's body.
		string text = string.IsNullOrEmpty(www.error) ? www.text : null;

		// When the callback throws, it is called a second time with null, so a callback that fails
		// partway can run twice.
		try {
			if (callback != null) {
				callback(_url, text);
			}
		} catch (Exception exc) {
			if (callback != null) {
				callback(_url, null);
			}

			Debug.LogError("Could not download text from URL("+_url+"): "+exc.Message);
		}

	}


	// SAVE/LOAD raw text from files

	public bool SaveTextToFile(string text, string filename) {
		string path = Application.persistentDataPath + "/" + filename;
		try {
			using (FileStream fs = new FileStream(path, FileMode.Create)) {
				using (StreamWriter writer = new StreamWriter(fs)) {
					writer.Write(text);
					writer.Close();
				}
				fs.Close();
				return true;
			}
		}
		catch (Exception exc) {
			Debug.LogWarning("SaveTextToFile exception: "+exc.Message);
			return false;
		}
	}
	/// <summary>
	/// Returns null when the file cannot be read, including when it does not exist yet, as on first
	/// launch before any download.
	/// </summary>
	public string LoadTextFromFile(string filename) {
		string path = Application.persistentDataPath + "/" + filename;
		string text;
		try {
			StreamReader reader = new StreamReader(path);
			text = reader.ReadToEnd();
			reader.Close();
			return text;
		} catch (Exception exc) {
			Debug.LogWarning("LoadTextFromFile exception: "+exc.Message);
			return null;
		}
	}



	// BACKEND

	private void CreateBotsAndGames() {
		if (session == null) {
			return;
		}
	}

	private void TestAfterLogin() {
		if (session == null) {
			return;
		}
	}

	/// <summary>
	/// Sets the API key on the Client, then pings the service and logs the status and reason it
	/// returns.
	/// </summary>
	private void _StartBackend() {

		Client.ApiKey = "YOUR_GAMEUP_API_KEY";

		Client.Ping((int status, string reason) => {
			Debug.LogFormat("Could not connect to API got '{0}' with '{1}'.", status, reason);
		});

	}

	/// <summary>
	/// A session saved in PlayerPrefs is restored and used without a ping. Without one, the player
	/// logs in anonymously with playerId, the session is pinged, and only after a successful ping
	/// is it saved and used. The session field is cleared first, so a failed login leaves no
	/// session behind.
	/// </summary>
	private void _Login(System.Action<bool> callback) {

		session = null;

		string serializedSession = PlayerPrefs.GetString("SESSION");

		if (string.IsNullOrEmpty(serializedSession)) {

			string uid = playerId;

			Client.LoginAnonymous(uid, (SessionClient sessionClient) => {

				sessionClient.Ping(() => {
					Debug.Log("Ping was successful with a valid apikey and token");

					PlayerPrefs.SetString("SESSION", sessionClient.Serialize());
					session = sessionClient;

					CreateBotsAndGames();
					TestAfterLogin();

					if (callback != null) {
						callback(true);
					}
				}, (int status, string reason) => {
					Debug.LogErrorFormat("The request failed with '{0}' and '{1}'.", status, reason);

					if (callback != null) {
						callback(false);
					}
				});

			}, (int status, string reason) => {
				Debug.LogErrorFormat("Could not login user with ID: '{0}'.", uid);

				if (callback != null) {
					callback(false);
				}
			});

		} else {

			session = SessionClient.Deserialize(serializedSession);

			CreateBotsAndGames();
			TestAfterLogin();

			if (callback != null) {
				callback(true);
			}
		}

	}

	/// <summary>
	/// Needs both a Facebook login and the current session. Three cases follow: a Facebook account
	/// linked to no player is linked to the current one; one linked to the current player is left
	/// as it is; one linked to another player causes a Facebook OAuth login, whose session replaces
	/// the current one here and in PlayerPrefs.
	/// </summary>
	private void _LoginWithFacebook(string accessToken, System.Action<bool> callback) {

		if (!FacebookController.instance.IsLoggedIn()) {
			if (callback != null) {
				callback(false);
			}
			return;
		}

		if (session == null) {
			if (callback != null) {
				callback(false);
			}
			return;
		}

		Client.checkFacebook(session, accessToken, (bool exists, bool currentGamer) => {

			Debug.Log("Did check Facebook. Exists: "+exists+"; Current Gamer: "+currentGamer);

			if (!exists) {

				Debug.Log("Facebook account not linked to any account - linking to the current account...");

				Client.linkFacebook(session, accessToken, () => {
					Debug.Log("Successfully linnked Facebook account!");

					if (callback != null) {
						callback(true);
					}
				}, (int status, string reason) => {
					Debug.LogErrorFormat("Could not link Facebook account: {0} : {1}", status, reason);

					if (callback != null) {
						callback(false);
					}
				});

			} else {

				Debug.Log("Facebook account already linked. Checking if it is the current gamer...");

				if (currentGamer) {

					Debug.Log("Facebook account already linked with current gamer. Doing nothing.");

					if (callback != null) {
						callback(true);
					}

				} else {

					Debug.Log("Facebook account already linked with another account - logging in with Facebook...");

					// Player data from the new account arrives later, through LoadMy in Login.
					// There, the differing Facebook ids lead UserData.Merge to replace the local
					// values.
					Client.LoginOAuthFacebook(accessToken, (SessionClient sessionClient) => {

						sessionClient.Ping(() => {
							Debug.Log("Ping was successful with a valid apikey and token");

							PlayerPrefs.SetString("SESSION", sessionClient.Serialize());
							session = sessionClient;

							if (callback != null) {
								callback(true);
							}
						}, (int status, string reason) => {
							Debug.LogErrorFormat("The request failed with '{0}' and '{1}'.", status, reason);

							if (callback != null) {
								callback(false);
							}
						});

					}, (int status, string reason) => {
						Debug.LogErrorFormat("Could not link Facebook account got '{0}'.", reason);

						if (callback != null) {
							callback(false);
						}
					});
				}
			}

		}, (int status, string reason) => {
			Debug.LogErrorFormat("Could not check Facebook account status: {0} : {1}", status, reason);

			if (callback != null) {
				callback(false);
			}
		});

	}

	/// <summary>
	/// Does nothing without a session. The result is only logged; no callback reports it.
	/// </summary>
	private void _LogoutFromFacebook() {

		if (session == null) {
			return;
		}

		Client.unlinkFacebook(session, FacebookController.instance.GetUserId(), () => {
			Debug.Log("Unlinked Facebook account.");
		}, (int status, string reason) => {
			Debug.LogErrorFormat("Could not unlink Facebook account: {0} : {1}", status, reason);
		});

	}

	/// <summary>
	/// Stores the profile under one fixed key in the "profiles" table. It is public to read and
	/// only the owner can write it, so _GetProfile can find other players' profiles.
	/// </summary>
	private void _SaveMyProfile(PublicProfile p, System.Action<bool, string> callback) {

		if (session == null || p == null) {
			if (callback != null) {
				callback(false, null);
			}
			return;
		}

		Dictionary<string, object> data = p.data;
		string table = "profiles";
		string storageKey = "mypublicprofilestoragekey";

		session.DatastorePut<Dictionary<string, object>>(table, storageKey, data, DatastorePermission.PublicReadOwnerWrite, () => {
			Debug.LogFormat("Successfully stored profile.");

			if (callback != null) {
				callback(true, storageKey);
			}
		}, (int status, string reason) => {
			Debug.LogErrorFormat("The profile store request failed with '{0}' and '{1}'.", status, reason);

			if (callback != null) {
				callback(false, null);
			}
		});

	}

	/// <summary>
	/// Reads this player's own profile record. A missing record, a missing session or a request
	/// error all give null, which callers read as "keep local values".
	/// </summary>
	private void _GetMyProfile(System.Action<PublicProfile> callback) {

		if (session == null) {
			if (callback != null) {
				callback(null);
			}
			return;
		}

		string table = "profiles";
		string storageKey = "mypublicprofilestoragekey";

		session.DatastoreGet(table, storageKey, "me", (DatastoreObject result) => {
			Debug.LogFormat("Result of Datastore query: {0}.", result);

			if (result != null) {
				var profile = new PublicProfile();
				// SetData copies values into a fresh PublicProfile that already holds the default
				// keys. Keys the server record lacks keep their defaults, and "country" and null
				// values are dropped.
				profile.SetData(new Dictionary<string, object>(result.Data));

				if (callback != null) {
					callback(profile);
				}
			} else {
				if (callback != null) {
					callback(null);
				}
			}
		}, (int status, string reason) => {
			Debug.LogErrorFormat("The request failed with '{0}' and '{1}'.", status, reason);

			if (callback != null) {
				callback(null);
			}
		});

	}

	/// <summary>
	/// Searches the profiles table by player id and keeps only the most recently updated match, so
	/// an older duplicate profile is ignored. A found profile is also cached under the player_id it
	/// contains.
	/// </summary>
	private void _GetProfile(string player_id, System.Action<PublicProfile> callback) {

		if (session == null) {
			if (callback != null) {
				callback(null);
			}
			return;
		}

		string table = "profiles";
		string query = "value.data.player_id: " + player_id;
		string sort = "value.metadata.updated_at:desc";
		int limit = 1;

		session.DatastoreQuery(table, query, sort, limit, (DatastoreSearchResultList results) => {
			Debug.LogFormat("Result of Datastore query: {0}.", results.Count);

			if (results.Count > 0) {
				DatastoreObject result = results.Results[0];

				var profile = new PublicProfile();
				profile.SetData(new Dictionary<string, object>(result.Data));

				publicProfileCache[profile.data["player_id"] as string] = profile;

				if (callback != null) {
					callback(profile);
				}
			} else {
				if (callback != null) {
					callback(null);
				}
			}
		}, (int status, string reason) => {
			Debug.LogErrorFormat("The request failed with '{0}' and '{1}'.", status, reason);

			if (callback != null) {
				callback(null);
			}
		});

	}

	/// <summary>
	/// User data goes to its own table with owner-only read and write access, under a fixed key,
	/// like the profile.
	/// </summary>
	private void _SaveMyUserData(UserData ud, System.Action<bool, string> callback) {

		if (session == null || ud == null) {
			if (callback != null) {
				callback(false, null);
			}
			return;
		}

		Dictionary<string, object> data = ud.data;
		string table = "userdata";
		string storageKey = "myuserdatastoragekey";

		session.DatastorePut<Dictionary<string, object>>(table, storageKey, data, DatastorePermission.OwnerReadWrite, () => {
			Debug.LogFormat("Successfully stored user data.");

			if (callback != null) {
				callback(true, storageKey);
			}
		}, (int status, string reason) => {
			Debug.LogErrorFormat("The user data store request failed with '{0}' and '{1}'.", status, reason);

			if (callback != null) {
				callback(false, null);
			}
		});

	}

	private void _GetMyUserData(System.Action<UserData> callback) {

		if (session == null) {
			if (callback != null) {
				callback(null);
			}
			return;
		}

		string table = "userdata";
		string storageKey = "myuserdatastoragekey";

		session.DatastoreGet(table, storageKey, "me", (DatastoreObject result) => {
			Debug.LogFormat("Result of Datastore query: {0}.", result);

			if (result != null) {
				var userData = new UserData();
				// Unlike profiles, the server values replace the whole dictionary, so keys missing
				// on the server are missing here too. UserData.Merge checks for each key before it
				// reads it.
				userData.data = new Dictionary<string, object>(result.Data);

				if (callback != null) {
					callback(userData);
				}
			} else {
				if (callback != null) {
					callback(null);
				}
			}
		}, (int status, string reason) => {
			Debug.LogErrorFormat("The request failed with '{0}' and '{1}'.", status, reason);

			if (callback != null) {
				callback(null);
			}
		});

	}









	/// <summary>
	/// A dictionary of public player fields that is stored as JSON both locally and on the server.
	/// The constructor fills the defaults from the analytics and Facebook controllers, so both must
	/// exist when one is created.
	/// </summary>
	public class PublicProfile {

		public Dictionary<string, object> data;

		public PublicProfile() {

			data = new Dictionary<string, object>();

			// NOTE: IF YOU ADD MORE KEYS HERE, YOU MUST ALSO ADD THEM TO THE PREFAB BACKEND CONTROLLER, AS THOSE ARE THE DEFAULTS!
			data.Add("player_id", AnalyticsController.userId);
			data.Add("facebook_id", FacebookController.instance.GetUserId());
			data.Add("display_name", AnalyticsController.userId);
			data.Add("photo_url", string.Empty);


		}

		/// <summary>
		/// Raises OnMyProfileUpdated only when this object is the controller's own profile. Merging
		/// or loading another player's profile raises nothing.
		/// </summary>
		public void UpdatedEvent() {
			if (this == BackendController.instance.myPublicProfile) {
				if (BackendController.instance.OnMyProfileUpdated != null) {
					BackendController.instance.OnMyProfileUpdated(this);
				}
			}
		}

		public string Serialize() {
			return Json.Serialize(this.data);
		}

		/// <summary>
		/// Copies values from stored JSON over the defaults. "country" and null values are skipped,
		/// so they cannot overwrite defaults. An empty string leaves the profile unchanged and
		/// raises no event.
		/// </summary>
		public void Deserialize(string s) {
			if (string.IsNullOrEmpty(s)) {
				return;
			}

			var d = Json.Deserialize(s) as Dictionary<string, object>;

			foreach (var e in d) {

				if (e.Key.Equals("country")) {
					// no longer exists
					continue;
				}
				if (e.Value == null) {
					continue;
				}

				data[e.Key] = e.Value;
			}

			// Event
			UpdatedEvent();


		}

		public void SetData(Dictionary<string, object> d) {

			foreach (var e in d) {

				if (e.Key.Equals("country")) {
					// no longer exists
					continue;
				}
				if (e.Value == null) {
					continue;
				}

				data[e.Key] = e.Value;
			}

			// Event
			UpdatedEvent();


		}

		/// <summary>
		/// The remote player_id replaces the local one, and facebook_id is set to the current
		/// Facebook user. Both log branches leave every other field as it was, so display name and
		/// photo keep their local values here.
		/// </summary>
		public void Merge(PublicProfile remote) {

			if (remote == null) {
				Debug.Log("Not merging, null remote.");
				return;
			}

			var local_fb_id = (data["facebook_id"] as string);

			var remote_id = (remote.data["player_id"] as string);
			var remote_fb_id = (remote.data["facebook_id"] as string) ;

			data["player_id"] = remote_id; // Analytics id = unique device id, can't lose this
			if (!local_fb_id.Equals(remote_fb_id) && !local_fb_id.Equals("unknown")) {

				Debug.LogWarning("Merge replace local!");

			} else {

				Debug.LogWarning("Merge keep highest!");

			}
			data["facebook_id"] = FacebookController.instance.GetUserId(); // Set right facebook id; default ("unknown") if not facebook login

			// Event
			UpdatedEvent();
		}

		/// <summary>
		/// Shortens names longer than 15 characters, so "Alexandria Maximilian" becomes "Alexandria
		/// Maxi".
		/// </summary>
		public string GetDisplayName() {
			string answer = (data["display_name"] as string);

			if (!string.IsNullOrEmpty(answer) && answer.Length > 15) {
				answer = answer.Substring(0,15);
			}

			return answer;
		}

		/// <summary>
		/// Changes the name locally, starts a full SaveMy without waiting for it, and raises the
		/// update event at once.
		/// </summary>
		public void ChangeDisplayName(string s) {

			data["display_name"] = s;

			BackendController.instance.SaveMy((bool success) => {

			});

			// Event
			UpdatedEvent();

		}

		public string GetDisplayCountry() {
			return (data["country"] as string);
		}






		/// <summary>
		/// Picks the image URL. The Facebook photo is used first, but a usable photo_url overrides
		/// it. The values "unknown" and "none", in any letter case, count as absent. When a target
		/// Image is given, the loaded texture becomes its sprite, with the pivot at the bottom
		/// left. The callback gets null when there is no URL or the load fails.
		/// </summary>
		public void DownloadProfilePhoto(System.Action<Texture2D> callback = null, UnityEngine.UI.Image img = null) {

			// Load from accounts
			string _url = null;

			// From facebook user id
			if (data.ContainsKey("facebook_id") && !string.IsNullOrEmpty(data["facebook_id"] as string)) {
				var facebook_id = data["facebook_id"] as string;
				if (!facebook_id.ToLower().Equals("unknown") && !facebook_id.ToLower().Equals("none")) {
					_url = FacebookController.instance.GetPhotoURLForUser(data["facebook_id"] as string);
				}
			}

			// Direct URL
			if (data.ContainsKey("photo_url") && !string.IsNullOrEmpty(data["photo_url"] as string)) {
				var photo_url = data["photo_url"] as string;
				if (!photo_url.ToLower().Equals("unknown") && !photo_url.ToLower().Equals("none")) {
					_url = (data["photo_url"] as string);
				}
			}

			if (!string.IsNullOrEmpty(_url)) {

				BackendController.instance.LoadPictureFromURL(_url, (string s, Texture2D t) => {

					// Store on local instance
					if (img != null && t != null) {
						img.overrideSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0, 0));
					}

					if (callback != null) {
						callback(t);
					}

				});


			} else {

				if (callback != null) {
					callback(null);
				}

			}

		}






	}

	/// <summary>
	/// Private player state such as coins, lives and progress, stored as a JSON dictionary. Numbers
	/// are stored as long because the getters cast with (long), which expects boxed long values
	/// like those from the JSON parser. Storing an int here would make those casts throw.
	/// </summary>
	public class UserData {

		public Dictionary<string, object> data;

		public UserData() {
			data = new Dictionary<string, object>();

			// NOTE: IF YOU ADD MORE KEYS HERE, YOU MUST ALSO ADD THEM TO THE PREFAB BACKEND CONTROLLER, AS THOSE ARE THE DEFAULTS!

			data.Add("player_id", AnalyticsController.userId);
			data.Add("facebook_id", FacebookController.instance.GetUserId());


			data.Add("coins", Settings.startCoins);
			data.Add("lives", Settings.startLives);
			data.Add("next_life_at", (long)0);
			data.Add("number_viewed_standard", (long)0);
			data.Add("number_viewed_endless", (long)0);
			data.Add("highscore_endless", (long)0);
			data.Add("endless_progress", (long)0);
			data.Add("endless_question", (long)-1);
			data.Add("endless_area", string.Empty);
			data.Add("prev_endless_highscore", (long)0);

			// Stored in-progress questions
			data.Add("standard_question_number", (long)-1);
			data.Add("standard_question_area", string.Empty);
			data.Add("standard_question_answer1_selected", (long)-1);
			data.Add("standard_question_answer2_selected", (long)-1);
			data.Add("standard_question_answer3_selected", (long)-1);
			data.Add("standard_question_answer4_selected", (long)-1);
			data.Add("standard_question_answer1_index", (long)0);
			data.Add("standard_question_answer2_index", (long)1);
			data.Add("standard_question_answer3_index", (long)2);
			data.Add("standard_question_answer4_index", (long)3);

		}


		public void UpdatedEvent() {
			if (this == BackendController.instance.myUserData) {
				if (BackendController.instance.OnMyUserDataUpdated != null) {
					BackendController.instance.OnMyUserDataUpdated(this);
				}
			}
		}

		public string Serialize() {
			return Json.Serialize(this.data);
		}

		/// <summary>
		/// Copies every stored key, nulls included, over the defaults and raises the update event.
		/// An empty string changes nothing.
		/// </summary>
		public void Deserialize(string s) {
			if (string.IsNullOrEmpty(s)) {
				return;
			}

			var d = Json.Deserialize(s) as Dictionary<string, object>;

			foreach (var e in d) {
				data[e.Key] = e.Value;
			}

			// Event
			UpdatedEvent();


		}

		/// <summary>
		/// Decides how server values combine with local ones. When the local Facebook id is set, is
		/// not "unknown" and differs from the remote one, the server values replace the local ones,
		/// as after switching to another account. Otherwise the higher value wins for counters and
		/// scores, the earlier time wins for next_life_at, and the server's endless question and
		/// area always replace the local ones. For example, local coins 40 and remote 25 keep 40 in
		/// the second case but give 25 in the first.
		/// </summary>
		public void Merge(UserData remote) {
			if (remote == null) {
				return;
			}

			var local_fb_id = (data["facebook_id"] as string);

			var remote_id = (remote.data["player_id"] as string);
			var remote_fb_id = (remote.data["facebook_id"] as string) ;

			data["player_id"] = remote_id; // Analytics id = unique device id, can't lose this
			if (!local_fb_id.Equals(remote_fb_id) && !local_fb_id.Equals("unknown")) {

				Debug.LogWarning("Merge replace local!");

				// Different facebook ids - must replace (new account/login with existing account?)
				string[] replace_keys = new string[] {"coins", "lives", "number_viewed_standard", "number_viewed_endless", "highscore_endless", "endless_progress", "prev_endless_highscore", "next_life_at", "endless_question"};
				foreach (var key in replace_keys) {

					if ( !remote.data.ContainsKey(key) ) {
						continue;
					}

					// The server values are expected to be boxed long, as the JSON parser produces
					// for integers. Any other numeric type would make this cast throw.
					var remote_value = (long)remote.data[key];

					data[key] = remote_value;

				}

				if ( remote.data.ContainsKey("endless_area") ) {
					data["endless_area"] = remote.data["endless_area"];
				}


			} else {
				// Same facebook id, keep highest values

				Debug.LogWarning("Merge keep highest!");

				string[] highestTakesAll_keys = new string[] {"coins", "lives", "number_viewed_standard", "number_viewed_endless", "highscore_endless", "endless_progress", "prev_endless_highscore"};
				foreach (var key in highestTakesAll_keys) {

					if ( !(data.ContainsKey(key) && remote.data.ContainsKey(key)) ) {
						continue;
					}

					var local_value = (long)data[key];
					var remote_value = (long)remote.data[key];
					if (remote_value > local_value) {
						data[key] = remote_value;
					}

				}


				string[] lowestTakesAll_keys = new string[] {"next_life_at"};
				foreach (var key in lowestTakesAll_keys) {

					if ( !(data.ContainsKey(key) && remote.data.ContainsKey(key)) ) {
						continue;
					}

					var local_value = (long)data[key];
					var remote_value = (long)remote.data[key];
					// The lower value wins here, so the sooner refill time is kept. A value of 0,
					// which means no timer is running, also wins over a pending time.
					if (remote_value < local_value) {
						data[key] = remote_value;
					}

				}

				string[] nullableAndReplaceAll_keys = new string[] {"endless_question"};
				foreach (var key in nullableAndReplaceAll_keys) {

					if ( !remote.data.ContainsKey(key) ) {
						continue;
					}

					var remote_value = (long)remote.data[key];
					data[key] = remote_value;

				}

				if ( remote.data.ContainsKey("endless_area") ) {
					data["endless_area"] = remote.data["endless_area"]; // It can be null or empty = means no area
				}

			}
			// After either branch, the stored Facebook id follows the current Facebook login,
			// which decides the branch at the next merge.
			data["facebook_id"] = FacebookController.instance.GetUserId(); // Set right facebook id; default ("unknown") if not facebook login

			UpdatedEvent();


		}





		/// <summary>
		/// Only the number is reset. The reader checks it for a negative value before it uses the
		/// other fields.
		/// </summary>
		public void ClearStandardQuestionState() {
			data["standard_question_number"] = (long)(-1);
		}
		/// <summary>
		/// Stores up to four chosen answers, with -1 for unused slots. The index list must have at
		/// least four entries. For example, selected [2, 0] is stored as 2, 0, -1, -1.
		/// </summary>
		public void StoreStandardQuestionState(int number, string area, List<int> selected, List<int> index) {
			data["standard_question_number"] = (long)number;
			data["standard_question_area"] = area;
			data["standard_question_answer1_selected"] = (long)(selected.Count >= 1 ? selected[0] : -1);
			data["standard_question_answer2_selected"] = (long)(selected.Count >= 2 ? selected[1] : -1);
			data["standard_question_answer3_selected"] = (long)(selected.Count >= 3 ? selected[2] : -1);
			data["standard_question_answer4_selected"] = (long)(selected.Count >= 4 ? selected[3] : -1);
			data["standard_question_answer1_index"] = (long)index[0];
			data["standard_question_answer2_index"] = (long)index[1];
			data["standard_question_answer3_index"] = (long)index[2];
			data["standard_question_answer4_index"] = (long)index[3];
		}

		/// <summary>
		/// Returns null when no question is stored or when the stored number is not in the current
		/// question table, for example after the questions were updated.
		/// </summary>
		public Question GetStoredStandardQuestion() {
			var number = (long)data["standard_question_number"];
			if (number < 0) {
				return null;
			}
			if (!(BackendController.instance.questionsByNumber.ContainsKey( (int)number))) {
				return null;
			}

			return BackendController.instance.questionsByNumber[(int)number];
		}
		public string GetStoredStandardArea() {
			return (string)data["standard_question_area"];
		}
		/// <summary>
		/// Negative slots are removed, so stored values 2, 0, -1, -1 come back as [2, 0].
		/// </summary>
		public List<int> GetStoredSelectedAnswers() {
			var answer = new List<int>();
			answer.Add( (int)((long)data["standard_question_answer1_selected"]));
			answer.Add( (int)((long)data["standard_question_answer2_selected"]));
			answer.Add( (int)((long)data["standard_question_answer3_selected"]));
			answer.Add( (int)((long)data["standard_question_answer4_selected"]));
			answer.RemoveAll(i => i < 0);
			return answer;
		}
		public List<int> GetStoredSelectedIndices() {
			var answer = new List<int>();
			answer.Add( (int)((long)data["standard_question_answer1_index"]));
			answer.Add( (int)((long)data["standard_question_answer2_index"]));
			answer.Add( (int)((long)data["standard_question_answer3_index"]));
			answer.Add( (int)((long)data["standard_question_answer4_index"]));
			return answer;
		}

		/// <summary>
		/// Returns the number of standard questions solved. With a question and solved set to true,
		/// it first adds one and raises the update event. With no question, or with solved false,
		/// it only reads.
		/// </summary>
		public long GetOrUpdateViewedQuestionsStandard(Question q = null, bool solved = false) {

			var result = (long)data["number_viewed_standard"];

			if (q!=null) {
				if (solved) {

					result += 1;
					data["number_viewed_standard"] = result;

					// Signal new data available
					UpdatedEvent();
				}
			}


			return result;
		}


		/// <summary>
		/// Like the standard counter, but a solved question also adds one to endless_progress, the
		/// score of the current endless run.
		/// </summary>
		public long GetOrUpdateViewedQuestionsEndless(Question q = null, bool solved = false) {

			var result = (long)data["number_viewed_endless"];
			var progress = (long)data["endless_progress"];

			if (q!=null) {
				if (solved) {

					result += 1;
					data["number_viewed_endless"] = result;

					data["endless_progress"] = progress + 1;


					// Signal new data available
					UpdatedEvent();
				}
			}


			return result;
		}

		/// <summary>
		/// Raises the stored high score to the current run's progress when the progress is higher,
		/// and returns the resulting high score.
		/// </summary>
		public long GetOrSetEndlessHighscore() {

			var result = (long)data["highscore_endless"];
			var progress = (long)data["endless_progress"];


			if (progress > result) {
				result = progress;
				data["highscore_endless"] = result;

				// Signal new data available
				UpdatedEvent();
			}


			return result;
		}

		public int GetEndlessScore() {

			var progress = (long)data["endless_progress"];

			return (int)progress;
		}

		public long GetPreviousEndlessHighscore() {
			return (long)data["prev_endless_highscore"];
		}

		/// <summary>
		/// Saves the high score from before the reset, then clears the run's progress and current
		/// question. Because GetOrSetEndlessHighscore runs first, a run that beat the old score is
		/// saved before its progress is cleared.
		/// </summary>
		public void RestartEndlessScoring() {

			// Remember old endless highscore in separate variable; dont store new highscore if not higher!
			data["prev_endless_highscore"] = GetOrSetEndlessHighscore();


			data["endless_progress"] = (long)0;
			data["endless_question"] = (long)-1;
			data["endless_area"] = string.Empty;
		}


		public void SetCurrentEndlessQuestion(Question q, string area) {
			data["endless_question"] = (long)q.number;
			data["endless_area"] = area;
		}
		public void ClearCurrentEndlessQuestion() {
			data["endless_question"] = (long)-1;
			data["endless_area"] = string.Empty;
		}

		public Question GetEndlessQuestion() {
			var number = (long)data["endless_question"];
			if (number < 0) {
				return null;
			}
			if (!(BackendController.instance.questionsByNumber.ContainsKey( (int)number))) {
				return null;
			}

			return BackendController.instance.questionsByNumber[(int)number];
		}
		public string GetEndlessArea() {
			return (data["endless_area"] as string);
		}




		/// <summary>
		/// Adds amount, which may be negative, and keeps lives between 0 and Settings.startLives. A
		/// loss starts the refill timer only when none is running, and reaching full lives stops
		/// it. For example, with a maximum of 5 and 4 lives, adding 3 gives 5 and clears
		/// next_life_at. Called with 0, it only reads.
		/// </summary>
		public int GetOrUpdateLives(int amount = 0, bool save = false) {

			if (!data.ContainsKey("lives")) {
				data["lives"] = Settings.startLives;
			}

			var lives = (long)data["lives"];

			if (amount != 0) {
				lives += amount;

				if (lives > Settings.startLives) {
					lives = Settings.startLives;
				} else if (lives < 0) {
					lives = 0;
				}

				data["lives"] = lives;

				var nextLifeAt = (long)data["next_life_at"];

				if (amount < 0 && nextLifeAt <= 0) {
					var now = System.DateTime.UtcNow.Ticks;
					// next_life_at holds UTC ticks, units of 100 nanoseconds, so lifeRefillTime is
					// added in ticks.
					data["next_life_at"] = now + Settings.lifeRefillTime;
				} else if (lives >= Settings.startLives) {
					data["next_life_at"] = (long)0;
				}

				UpdatedEvent();

				if (save) {
					BackendController.instance.SaveUserData((bool success, string key) => {
						Debug.Log("Save user data from lives change: "+success);
					});
				}

			}

			return (int)lives;

		}

		/// <summary>
		/// Gives the refill countdown as "Xm Ys". For example, 125 seconds left gives "2m 5s". Each
		/// refill time that has passed grants a life and moves the timer on by one refill period.
		/// The method then calls itself, so a long absence grants several lives at once. Full lives
		/// give an empty string.
		/// </summary>
		public string GetAndUpdateTimeUntilNextLife() {

			var nextLifeAt = (long)data["next_life_at"];


			if (GetOrUpdateLives() >= Settings.startLives) {
				data["next_life_at"] = (long)0; // this should never happen
				return string.Empty;
			}


			var now = System.DateTime.UtcNow.Ticks;
			var delta = nextLifeAt - now;

			long deltaSeconds = delta / System.TimeSpan.TicksPerSecond;

			if (deltaSeconds <= 0) {

				GetOrUpdateLives(1);

				// Based on the old timer value and not on now, so refills keep a steady rhythm.
				// When the added life filled the lives, the next call sees full lives and resets
				// the timer to 0.
				data["next_life_at"] = nextLifeAt + Settings.lifeRefillTime;

				// Recursive for next refill time (just incase refill rate is less than every time it's viewed)
				return GetAndUpdateTimeUntilNextLife();
			}


			long minutes = deltaSeconds / 60;
			long seconds = deltaSeconds % 60;

			return minutes+"m "+seconds+"s";

		}



		/// <summary>
		/// Changes coins by amount with no lower or upper limit and raises the update event. With
		/// save set to true it also starts a user data save without waiting for it. Called with 0,
		/// it only reads.
		/// </summary>
		public int GetOrUpdateCoins(int amount = 0, bool save = false) {

			if (!data.ContainsKey("coins")) {
				data["coins"] = Settings.startCoins;
			}

			var coins = (long)data["coins"];

			if (amount != 0) {
				coins += amount;
				data["coins"] = coins;

				UpdatedEvent();

				if (save) {
					BackendController.instance.SaveUserData((bool success, string key) => {
						Debug.Log("Save user data from coins change: "+success);
					});
				}
			}

			return (int)coins;
		}


	}


	/// <summary>
	/// One picture question that has one or more answer areas, built from CSV rows that share an
	/// image. Each area ID has its own fun fact, difficulty, four answers with the correct one
	/// first, and area floats. The image is loaded into texture when the question is prepared.
	/// </summary>
	public class Question {

		public int number;
		public string imageURL;
		public Texture2D texture;
		public bool textureError;

		public Dictionary<string, int> difficulties;
		public Dictionary<string, List<float>> areas;
		public Dictionary<string, List<string>> answers;
		public string factTitle;
		public Dictionary<string, string> funFacts;



		/// <summary>
		/// Number, image URL, correct answer and fact title come from the row that has an image
		/// URL. The other rows add areas and reuse that row's correct answer. The image URL keeps
		/// only the last path segment of the CSV value and points it at the content host's images
		/// folder.
		/// </summary>
		public Question(List<Dictionary<string, string>> lines) {

			textureError = false;

			areas = new Dictionary<string, List<float>>();
			answers = new Dictionary<string, List<string>>();
			difficulties = new Dictionary<string, int>();
			funFacts = new Dictionary<string, string>();

			string correct = null;

			foreach (var line in lines) {

				if ( !string.IsNullOrEmpty(line["Image URL"]) ) {
					var _split = line["Image URL"].Split('/');
					imageURL = Settings.contentHost + "images/" + _split[_split.Length-1];

					number = int.Parse( line["#"] );
					correct = line["Correct Answer"];
					factTitle = line["Fun Fact Title"];
				}

				// Area ID
				string areaID = line["Area ID"];



				funFacts[areaID] = line["Fun Fact"];

				// An empty difficulty becomes -1.
				if (line["Difficulty (1-5, 5 hardest)"].Length > 0) {
					difficulties[areaID] = int.Parse(line["Difficulty (1-5, 5 hardest)"]);
				} else {
					difficulties[areaID] = -1;
				}



				// Answers
				answers[areaID] = new List<string>();

				answers[areaID].Add(correct);
				answers[areaID].Add(line["Wrong Answer 1"]);
				answers[areaID].Add(line["Wrong Answer 2"]);
				answers[areaID].Add(line["Wrong Answer 3"]);

				// Areas
				areas[areaID] = new List<float>();
				if (!string.IsNullOrEmpty(line["Area Coordinates"])) {
					string[] _areas = line["Area Coordinates"].Split(';');
					foreach (string f in _areas) {
						if (f.Trim().Length > 0) {
							// float.Parse follows the current culture's number format, so the
							// coordinates must be written in the form it accepts.
							float a = float.Parse(f.Trim());
							areas[areaID].Add(a);
						}
					}
				} else {
					// Default area: center of the image covering everything
					areas[areaID].Add(0.5f);
					areas[areaID].Add(0.5f);
					areas[areaID].Add(2f);
				}




			}


		}


		/// <summary>
		/// Replaces the coordinates of areas this question already has. New area IDs from the other
		/// question and all other fields are ignored.
		/// </summary>
		public void Merge(Question other) {



			// Swap out update areas only
			foreach (string areaID in other.areas.Keys) {

				if (!areas.ContainsKey(areaID)) {
					continue;
				}

				areas[areaID] = other.areas[areaID];

			}

		}

		/// <summary>
		/// Doubles every quote, but wraps the value in quotes only when it contains a comma. For
		/// example, a,b becomes "a,b", while a"b becomes a""b with no surrounding quotes.
		/// </summary>
		private string ToCSVValue(string s) {
			return (s.IndexOf(',') >= 0 ? "\"" : String.Empty) + s.Replace("\"","\"\"") + (s.IndexOf(',') >= 0 ? "\"" : String.Empty);
		}



		/// <summary>
		/// Writes the same columns that _LoadQuestionsFromCSV reads. The first area's row carries
		/// the number, image URL and fact title, and every other row leaves them empty, so the rows
		/// group into one question again when parsed. The coordinates are joined with semicolons
		/// and the trailing semicolon is removed.
		/// </summary>
		public string SerializeToCSV() {

			string ans = "#,Image URL,Fun Fact,Fun Fact Title,Area ID,Area Coordinates,\"Difficulty (1-5, 5 hardest)\",Correct Answer,Wrong Answer 1,Wrong Answer 2,Wrong Answer 3\n";


			bool first = true;
			foreach (string areaID in answers.Keys) {

				if (first) {
					ans += ToCSVValue(number.ToString())+",";
					ans += ToCSVValue(imageURL)+",";
					ans += ToCSVValue(funFacts[areaID])+",";
					ans += ToCSVValue(factTitle)+",";
				} else {
					ans += ",,"+ToCSVValue(funFacts[areaID])+",,";
				}

				ans += ToCSVValue(areaID)+",";
				string areasString = "";
				foreach (float v in areas[areaID]) {
					areasString += ""+v+";";
				}
				ans += ToCSVValue(areasString.Substring(0, areasString.Length-1))+",";

				ans += ToCSVValue(difficulties[areaID].ToString())+",";
				ans += ToCSVValue(answers[areaID][0])+",";
				ans += ToCSVValue(answers[areaID][1])+",";
				ans += ToCSVValue(answers[areaID][2])+",";
				ans += ToCSVValue(answers[areaID][3])+"\n";

				first = false;
			}





			return ans;
		}


		/// <summary>
		/// A question is valid when it has as many answer sets as area sets and a fact title, each
		/// area has at least four non-empty answers, and each area has at least three floats (x, y
		/// and radius).
		/// </summary>
		public bool valid {

			get {

				// Check over answer count match with area count
				if (answers.Count != areas.Count) {
					return false;
				}

				if (string.IsNullOrEmpty(factTitle)) {
					return false;
				}

				// Make sure no answers are null
				foreach (var pair in answers) {

					if (pair.Value.Count < 4) {
						// Wrong parse - must be 4 answers
						return false;
					}

					foreach (var answer in pair.Value) {
						if (string.IsNullOrEmpty(answer)) {
							return false;
						}
					}
				}

				foreach (var pair in areas) {

					if (pair.Value.Count < 3) {
						// Wrong parse - must be 3 floats x, y and radius
						return false;
					}
				}


				return true;
			}

		}

		/// <summary>
		/// When a texture is already present, the callback runs at once. Otherwise the image is
		/// downloaded without the shared picture cache, because the texture is kept on this object.
		/// A failed download leaves texture null, so the next Prepare tries again.
		/// </summary>
		public void Prepare(System.Action<bool> callback) {

			if (texture != null) {
				if (callback != null) {
					callback(!textureError);
				}
				return;
			}

			Debug.Log("Preparing question "+number);

			BackendController.instance.LoadPictureFromURL(imageURL, (string s, Texture2D t) => {

				Debug.Log("Question prepared: "+(t==null ? "error" : "OK"));

				texture = t;
				textureError = (t == null);

				if (callback != null) {
					callback(!textureError);
				}
			}, false);

		}


	}




}
