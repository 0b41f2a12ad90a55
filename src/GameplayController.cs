/*
 * Runs one quiz round. It picks or resumes a question, shows a zoomed part of its image with four
 * shuffled answers, and then handles answers, boosters, the fun fact and leaving the scene. Start
 * wires the buttons and calls SetQuestion, which either restores saved state or fetches a random
 * question, and then UpdateUI fills the screen. The static question, area, answersSelected and
 * answerIndices fields carry the round between methods and scene loads, and they are what gets
 * stored when a standard-mode player leaves. An answer disables input, runs a mode-specific
 * coroutine that ends in the fun fact or a lives check, then logs analytics.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;

public class GameplayController : MonoBehaviour {

	/// <summary>
	/// Read through the static mode field; Start uses it to keep only one of the two mode object
	/// sets active.
	/// </summary>
	public enum Mode {
		Standard,
		Endless
	}

	/// <summary>
	/// Set in Awake and cleared in OnDestroy.
	/// </summary>
	public static GameplayController instance;

	public static Mode mode = Mode.Standard;

	public GameObject imageHolder;
	public Image image;

	public Button backButtonStandard;
	public Button backButtonEndless;

	public GameObject answerHolder; 
	public AnswerButton[] answerButtons;

	public GameObject funFactHolder;
	public Text funFactTitleText;
	public Text funFactText;
	public Button funFactButton;

	public Button zoomBoosterButton;
	public Button clearBoosterButton;

	public BoosterPopup zoomBoosterPopup;
	public BoosterPopup clearBoosterPopup;

	public GameObject[] standardModeObjects;
	public GameObject[] endlessModeObjects;
	public GameObject bottomBannerStandard;
	public GameObject bottomBannerEndless;

	public Text standardLevelText;

	public Text endlessLevelText;
	public Text endlessPrevLevel1Text;
	public Text endlessPrevLevel2Text;
	public Text endlessNextLevel1Text;
	public Text endlessNextLevel2Text;
	public GameObject endlessPrevLevel1Obj;
	public GameObject endlessPrevLevel2Obj;
	public GameObject endlessNextLevel1Obj;
	public GameObject endlessNextLevel2Obj;
	public GameObject endlessCurLevelObj;
	public Color curLevelColor;
	public Color prevLevelColor;
	public Color nextLevelColor;
	public Color highscoreLevelColor;

	public Text endlessHighscoreText;

	public NoMoreLivesPopup noMoreLivesPopup;
	public StorePopup storePopup;
	public EndlessPopup endlessIntroPopup;
	public EndlessPopup endlessFailPopup;
	public EndlessPopup endlessPassPopup;

	public GameObject funFactParticlesContainer;

	/// <summary>
	/// The area string is the key into question.answers, question.funFacts and question.areas.
	/// </summary>
	public static BackendController.Question question;
	public static string area;

	/// <summary>
	/// Number of booster steps that take the view from the question's zoom back to scale 1; each
	/// step removes an equal slice of (initialScale - 1).
	/// </summary>
	public int zoomBoosterSteps = 5;

	/// <summary>
	/// Rect size before oversampling, read in UpdateUI and used for zoom offsets and edge clamping.
	/// </summary>
	float imageWidth;
	float imageHeight;

	float zoomX;
	float zoomY;
	int curZoomBoosterStep;

	/// <summary>
	/// Scale from the question's zoom, 1/z; with z = 0.25 this is 4.
	/// </summary>
	float initialScale = 1f;
	bool animatingZoom = false;
	bool lastAnswerCorrect = false;

	bool funFactButtonClicked = false;

	/// <summary>
	/// answersSelected holds the displayIndex of every clicked or cleared button. answerIndices
	/// holds, per button slot, which entry of the answer list that slot shows; entry 0 is the
	/// correct one.
	/// </summary>
	public static List<int> answersSelected = new List<int>();
	public static List<int> answerIndices = new List<int>();

	/// <summary>
	/// Cleared at the end of UpdateUI; while it is true, endless mode opens the intro popup.
	/// </summary>
	public static bool beenInMainMenu = true;

	/// <summary>
	/// Endless mode resumes only the stored question and area and always resets both answer lists,
	/// so a resumed endless question is reshuffled. Standard mode also restores the selected
	/// answers and the shuffle order. With no question, one is fetched asynchronously, and in
	/// endless mode it is saved as current. A restored question is prepared first, and if that
	/// fails the player goes back to the title.
	/// </summary>
	void SetQuestion() {
		BackendController.UserData d = BackendController.instance.myUserData;
		if (mode == Mode.Endless) {

			if (d.GetEndlessQuestion() != null) {
				question = d.GetEndlessQuestion();
				area = d.GetEndlessArea();
			}
			else {
				question = null;
				area = null;
			}

			answersSelected = new List<int>();
			answerIndices = new List<int>();

		}
		if (mode == Mode.Standard) {

			if (d.GetStoredStandardQuestion() != null) {
				question = d.GetStoredStandardQuestion();
				area = d.GetStoredStandardArea();
				answersSelected = d.GetStoredSelectedAnswers();
				answerIndices = d.GetStoredSelectedIndices();
			} else {
				question = null;
				area = null;
				answersSelected = new List<int>();
				answerIndices = new List<int>();
			}
		}

		if (question == null) {
			LoadingGate.Show();
			BackendController.instance.GetRandomQuestion(
				(q, area) => {
					question = q;
					// The lambda parameter area hides the static field, so the field needs the
					// qualified name.
					GameplayController.area = area;
					Debug.Log("Showing question " + question.number + " on area " + GameplayController.area);
					UpdateUI();
					LoadingGate.Hide();
					if (mode == Mode.Endless) {
						d.SetCurrentEndlessQuestion(q, area);
					}
				}, mode == Mode.Endless);
		}
		else {
			LoadingGate.Show();
			question.Prepare((success) => {
				LoadingGate.Hide();
				if (success) {
					UpdateUI();
				}
				else {
					OnBackButton();
				}
			});
		}
	}

	/// <summary>
	/// Fewer than four stored indices means there is no saved shuffle, so a new order of 0..3 is
	/// drawn by removing random picks from a pool. For example, picks 2, 0, 3, 1 put the correct
	/// answer on the second button. Otherwise the saved order is replayed and previously selected
	/// buttons are marked clicked again.
	/// </summary>
	void UpdateUI() {

		if (answerIndices.Count < 4) {
			answerIndices.Clear();
			answersSelected.Clear();
			List<int> l = new List<int>(new int[4] { 0, 1, 2, 3 });
			for (int i = 0; i < answerButtons.Length; i++) {
				AnswerButton b = answerButtons[i];
				int nextIndex = l[Random.Range(0, l.Count)];
				l.Remove(nextIndex);
				answerIndices.Add(nextIndex);
				b.SetAnswer(question.answers[area][nextIndex], nextIndex == 0, i);
			}
		} else {

			for (int i = 0; i < answerButtons.Length; i++) {
				AnswerButton b = answerButtons[i];
				int displayIndex = answerIndices[i];
				b.SetAnswer(question.answers[area][displayIndex], displayIndex == 0, i);
				if (answersSelected.Contains(b.displayIndex)) {
					b.SetClicked();
				}
			}

		}

		// Runs after the buttons get their answers and clicked state, since the clear count
		// depends on both.
		UpdateClearBooster();
		UpdateZoomBooster();

		funFactText.text = question.funFacts[area];
		funFactTitleText.text = question.factTitle;

		imageHolder.SetActive(true);
		answerHolder.SetActive(true);

		Texture2D t = question.texture;
		image.overrideSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0f, 0f));

		// The rect grows by oversample while localScale shrinks by the same factor, which leaves
		// the drawn size unchanged. Every later scale is therefore multiplied by 1/oversample.
		RectTransform rt = image.gameObject.GetComponent<RectTransform>();
		imageWidth = rt.sizeDelta.x;
		imageHeight = rt.sizeDelta.y;

		rt.sizeDelta = new Vector3(imageWidth * oversample, imageHeight * oversample);
		rt.localScale = new Vector3(1f/oversample, 1f/oversample, 1f);

		// Each area entry holds x, y and a zoom factor z for Zoom.
		Zoom(question.areas[area][0], question.areas[area][1], question.areas[area][2]);

		BackendController.UserData data = BackendController.instance.myUserData;
		if (mode == Mode.Standard) {
			// Shows the count returned for standard mode plus one.
			standardLevelText.text = string.Empty + (data.GetOrUpdateViewedQuestionsStandard(null, false) + 1);
		}
		if (mode == Mode.Endless) {
			// The current tile reads score+1 and its neighbours read score-1, score, score+2 and
			// score+3; with score 4 they read 3, 4, 5, 6, 7.
			endlessLevelText.text = "Level " + (data.GetEndlessScore() + 1);

			endlessPrevLevel2Text.text = string.Empty + (data.GetEndlessScore() - 1);
			endlessPrevLevel1Text.text = string.Empty + (data.GetEndlessScore());
			endlessNextLevel1Text.text = string.Empty + (data.GetEndlessScore() + 2);
			endlessNextLevel2Text.text = string.Empty + (data.GetEndlessScore() + 3);

			// The header shows the larger of the previous best level and the current level. With a
			// previous high score of 7 and a score of 4, the values are 8 and 5, so it reads
			// "Level 8".
			long highscore = data.GetPreviousEndlessHighscore() + 1;
			long currentAttempt = data.GetEndlessScore() + 1;
			endlessHighscoreText.text = "Level " + (Mathf.Max((int)highscore, (int)currentAttempt));

			endlessCurLevelObj.GetComponent<Image>().color = curLevelColor;
			endlessPrevLevel1Obj.GetComponent<Image>().color = prevLevelColor;
			endlessPrevLevel2Obj.GetComponent<Image>().color = prevLevelColor;
			endlessNextLevel1Obj.GetComponent<Image>().color = nextLevelColor;
			endlessNextLevel2Obj.GetComponent<Image>().color = nextLevelColor;

			// Each check matches one tile's label against highscore. With highscore 6 and score 4,
			// score+2 == 6, so the tile labelled 6 gets the highscore colour.
			if (data.GetEndlessScore() - 1 == highscore) {
				endlessPrevLevel2Obj.GetComponent<Image>().color = highscoreLevelColor;
			}
			if (data.GetEndlessScore() == highscore) {
				endlessPrevLevel1Obj.GetComponent<Image>().color = highscoreLevelColor;
			}
			if (data.GetEndlessScore() + 1 == highscore) {
				endlessCurLevelObj.GetComponent<Image>().color = highscoreLevelColor;
			}
			if (data.GetEndlessScore() + 2 == highscore) {
				endlessNextLevel1Obj.GetComponent<Image>().color = highscoreLevelColor;
			}
			if (data.GetEndlessScore() + 3 == highscore) {
				endlessNextLevel2Obj.GetComponent<Image>().color = highscoreLevelColor;
			}

			// A previous tile is hidden when its label would be 0 or below. Score 0 hides both;
			// score 1 hides only the outer one.
			endlessPrevLevel1Obj.SetActive(data.GetEndlessScore() > 0);
			endlessPrevLevel2Obj.SetActive(data.GetEndlessScore() - 1 > 0);

			if (beenInMainMenu) {
				endlessIntroPopup.Show(null);
			}
		}

		beenInMainMenu = false;
	}

	void DisableInput() {
		foreach (AnswerButton ans in answerButtons) {
			ans.GetComponent<Button>().interactable = false;
		}

		zoomBoosterButton.interactable = false;
		clearBoosterButton.interactable = false;
	}

	/// <summary>
	/// A z outside (0, 1] becomes 1, which means no zoom. The scale is 1/z, and the offset moves
	/// left as x grows and up as y grows. For example, x = 0.75, width 400 and zoom 2 give outX =
	/// 0.25 * -2 * 200 * 2 = -200.
	/// </summary>
	void Zoom(float x, float y, float z) {
		RectTransform rt = image.gameObject.GetComponent<RectTransform>();

		if (z <= 0f || z > 1f) {
			z = 1f;
		}

		float zoom = 1f / z;
		initialScale = zoom;
		zoomX = x;
		zoomY = y;
		rt.localScale = new Vector3(zoom * (1f/oversample), zoom * (1f/oversample), 1);
		float outX = (x - 0.5f) * -2 * (imageWidth / 2) * zoom;
		float outY = (y - 0.5f) * 2 * (imageHeight / 2) * zoom;
		rt.localPosition = new Vector3(outX, outY, 0);
	}

	/// <summary>
	/// Does nothing once every step is used. The step is counted before the animation starts
	/// because the coroutine reads curZoomBoosterStep for its target.
	/// </summary>
	void ZoomBooster() {
		if (curZoomBoosterStep >= zoomBoosterSteps) {
			return;
		}

		curZoomBoosterStep += 1;

		StartCoroutine(_ZoomBoosterAnim());
		UpdateZoomBooster();
	}

	/// <summary>
	/// Shared factor; every localScale written in this class is divided by it.
	/// </summary>
	static float oversample = 4f;

	/// <summary>
	/// Without a target, eases from the previous step's scale to the current step's. A positive
	/// target eases to that scale instead. With initialScale 4 and 5 steps, each step is 0.6, so
	/// step 2 animates from 3.4 to 2.8. t grows by 0.03 per fixed update, about 34 updates, and the
	/// sine curve eases out.
	/// </summary>
	IEnumerator _ZoomBoosterAnim(float targetScale = -1) {

		// A booster step asked for during a running animation is dropped; the full view asked for
		// on answering waits for it to end.
		if (animatingZoom && targetScale <= 0) {
			yield break;
		}
		while (animatingZoom) {
			yield return new WaitForFixedUpdate();
		}
		animatingZoom = true;

		RectTransform rt = image.gameObject.GetComponent<RectTransform>();

		float t = 0f;

		float startStepScale = (initialScale - 1f) / zoomBoosterSteps;
		float startScale = curZoomBoosterStep <= 0 ? initialScale : initialScale - startStepScale * (curZoomBoosterStep - 1);

		while (t < 1f) {
			float initialStepScale = (initialScale - 1f) / zoomBoosterSteps;
			float endScale = initialScale - (initialStepScale * curZoomBoosterStep);

			if (targetScale > 0) {
				endScale = targetScale;
			}

			t += 0.03f;
			if (t > 1) {
				t = 1;
			}

			float curve = Mathf.Sin(t * Mathf.PI / 2f);

			float scale = startScale + (endScale - startScale) * curve;

			rt.localScale = new Vector3(scale * (1f/oversample), scale * (1f/oversample), 1);
			float outX = (zoomX - 0.5f) * -2 * (imageWidth / 2) * scale;
			float outY = (zoomY - 0.5f) * 2 * (imageHeight / 2) * scale;

			// Pushes the offset back whenever an image edge would move inside the ±half-size
			// bounds. At scale 1 with zoomX 0.75 and width 400: outX = -200, maxX = 0 < 200, so
			// outX gains 200 and ends at 0.
			float minX = outX - (imageWidth / 2) * scale;
			float minY = outY - (imageHeight / 2) * scale;

			float maxX = outX + (imageWidth / 2) * scale;
			float maxY = outY + (imageHeight / 2) * scale;

			if (minX > 0 - (imageWidth / 2)) {
				outX += ((0f - (imageWidth / 2)) - minX);
			}
			if (maxX < (imageWidth / 2)) {
				float fix =  ((imageWidth / 2) - maxX);
				outX += fix;
			}
			if (minY > 0 - (imageHeight / 2)) {
				outY += ((0f - (imageHeight / 2)) - minY);
			}
			if (maxY < (imageHeight / 2)) {
				outY += ((imageHeight / 2) - maxY);
			}

			rt.localPosition = new Vector3(outX, outY, 0);

			yield return new WaitForFixedUpdate();
		}

		// Cleared only after the loop, which lets a waiting full-view request start.
		animatingZoom = false;
	}

	/// <summary>
	/// Returns the steps left, which the booster popup shows; the button hides when none remain.
	/// </summary>
	int UpdateZoomBooster() {
		if (curZoomBoosterStep >= zoomBoosterSteps) {
			zoomBoosterButton.gameObject.SetActive(false);
		}
		else {
			zoomBoosterButton.gameObject.SetActive(true);
		}

		return zoomBoosterSteps - curZoomBoosterStep;
	}

	/// <summary>
	/// Counts buttons that are neither clicked nor correct. The button hides at zero, and the count
	/// is what the popup shows.
	/// </summary>
	int UpdateClearBooster() {
		List<AnswerButton> clickables = new List<AnswerButton>();
		foreach (AnswerButton a in answerButtons) {
			if (!a.clicked && !a._correct) {
				clickables.Add(a);
			}
		}
		if (clickables.Count < 1) {
			clearBoosterButton.gameObject.SetActive(false);
		}
		else {
			clearBoosterButton.gameObject.SetActive(true);
		}

		return Mathf.Max(clickables.Count, 0);
	}

	/// <summary>
	/// Picks one remaining wrong answer at random, marks it clicked and hides it.
	/// </summary>
	void ClearBooster() {
		List<AnswerButton> clickables = new List<AnswerButton>();
		foreach (AnswerButton a in answerButtons) {
			if (!a.clicked && !a._correct) {
				clickables.Add(a);
			}
		}
		if (clickables.Count > 0) {
			int rand = Random.Range(0, clickables.Count);
			AnswerButton a = clickables[rand];
			a.SetClicked();
			a.gameObject.SetActive(false);
			// Cleared answers go into answersSelected, so a resumed question keeps them marked as
			// clicked. DoAnalytics counts them through the inactive button, not as wrong answers.
			answersSelected.Add(a.displayIndex);
		}

		UpdateClearBooster();
	}

	/// <summary>
	/// The answer is recorded and input is disabled before branching. A correct answer clears the
	/// stored question state so the next round fetches a new one. A wrong standard answer keeps the
	/// state for retrying. A wrong endless answer reveals the correct button and zooms out.
	/// </summary>
	void OnAnswerButton(bool correct, AnswerButton button) {
		BackendController.UserData data = BackendController.instance.myUserData;
		answersSelected.Add(button.displayIndex);
		UpdateClearBooster();

		DisableInput();

		if (correct) {
			AudioController.instance.PlaySFX("CorrectAnswer");
			lastAnswerCorrect = true;
			// Zooms to the full image; a wrong standard answer keeps the current zoom.
			StartCoroutine(_ZoomBoosterAnim(1));
			if (mode == Mode.Standard) {
				data.GetOrUpdateViewedQuestionsStandard(question, true);
				StartCoroutine(StandardModeCorrectAnswer());
				data.ClearStandardQuestionState();
			}
			if (mode == Mode.Endless) {
				data.GetOrUpdateViewedQuestionsEndless(question, true);
				StartCoroutine(EndlessModeCorrectAnswer());
				data.ClearCurrentEndlessQuestion();
			}
		}
		else {
			AudioController.instance.PlaySFX("WrongAnswer");
			lastAnswerCorrect = false;
			if (mode == Mode.Standard) {
				StartCoroutine(StandardModeWrongAnswer());
			}
			if (mode == Mode.Endless) {
				StartCoroutine(_ZoomBoosterAnim(1f));
				foreach (AnswerButton a in answerButtons) {
					if (a._correct) {
						a.SetClicked();
					}
				}
				data.GetOrUpdateViewedQuestionsEndless(question, false);
				StartCoroutine(EndlessModeWrongAnswer());
				data.ClearCurrentEndlessQuestion();
			}
		}

		DoAnalytics();
	}

	/// <summary>
	/// Hidden buttons count as cleared, and only active clicked wrong ones count as wrong answers,
	/// so a cleared answer is never counted twice. zoomBooster is the number of steps used.
	/// </summary>
	void DoAnalytics() {
		AnalyticsController.instance.ResetEvent("question");

		int clearBooster = 0;
		int wrongAnswers = 0;
		int zoomBooster = curZoomBoosterStep;
		foreach (AnswerButton a in answerButtons) {
			if (!a.gameObject.activeSelf) {
				clearBooster++;
			}
			else if (a.clicked && !a._correct) {
				wrongAnswers++;
			}
		}

		AnalyticsController.instance.BuildEvent("question", "questionId", question.number);
		AnalyticsController.instance.BuildEvent("question", "zoomArea", area);
		AnalyticsController.instance.BuildEvent("question", "mode", mode.ToString());
		AnalyticsController.instance.BuildEvent("question", "clearBooster", clearBooster);
		AnalyticsController.instance.BuildEvent("question", "zoomBooster", zoomBooster);
		AnalyticsController.instance.BuildEvent("question", "wrongAnswers", wrongAnswers);
		AnalyticsController.instance.LogEvent("question");

	}

	IEnumerator StandardModeCorrectAnswer() {
		yield return new WaitForSeconds(2f);

		ShowFunFact(particles: true);
	}

	/// <summary>
	/// Takes one life. With none left, it waits a second, shows the no-more-lives popup, and polls
	/// done every frame until the popup closes. If lives are still zero, it stores the question
	/// state and loads the title; otherwise the unclicked answers become usable again.
	/// </summary>
	IEnumerator StandardModeWrongAnswer() {

		BackendController.UserData data = BackendController.instance.myUserData;

		int lives = data.GetOrUpdateLives(-1, false);
		
		// done starts true, so with lives left the wait is skipped and input returns at once.
		bool done = true;
		bool over = false;
		if (lives <= 0) {
			
			yield return new WaitForSeconds(1f);
			
			done = false;
			noMoreLivesPopup.Show(() => {
				done = true;
				lives = data.GetOrUpdateLives(0, false); //keep refreshing lives if nothing was bought so the lives grow after a while
				if (lives <= 0) {
					over = true;
					BackendController.instance.myUserData.StoreStandardQuestionState(question.number, area, answersSelected, answerIndices);

					Application.LoadLevel("Title");
				}
			});
		}
		
		while (!done) {
			yield return new WaitForEndOfFrame();
		}

		if (!over) {
			AllowInput();
		}
	}

	IEnumerator EndlessModeCorrectAnswer() {
		
		yield return new WaitForSeconds(2f);
		
		// Show the fun fact here.
		ShowFunFact(particles: true);
	}

	IEnumerator EndlessModeWrongAnswer() {
		
		yield return new WaitForSeconds(2f);
		
		// Show the fun fact here.
		ShowFunFact(particles: false);
	}

	/// <summary>
	/// Swaps the answers for the fun-fact panel and hides the banners and booster buttons. A wrong
	/// endless answer passes false, so no particles appear.
	/// </summary>
	void ShowFunFact(bool particles = true) {
		answerHolder.SetActive(false);
		funFactHolder.SetActive(true);
		bottomBannerStandard.SetActive(false);
		bottomBannerEndless.SetActive(false);

		zoomBoosterButton.gameObject.SetActive(false);
		clearBoosterButton.gameObject.SetActive(false);

		if (particles) {
			funFactParticlesContainer.SetActive(true);
		}
	}

	/// <summary>
	/// The flag stops OnBackButton from showing a second interstitial. Play continues in the ad
	/// callback whatever its result.
	/// </summary>
	void OnFunFactButton() {

		funFactButtonClicked = true;

		if(AdsController.instance.AdsEnabled()) {
			AdsController.instance.ShowInterstitial((result) => {
				_OnFunFactButton();
			});
		}
		else {
			_OnFunFactButton();
		}

	}

	/// <summary>
	/// Both modes continue by reloading the gameplay scene. After a wrong endless answer, the pass
	/// popup is used when the high score beats the previous one. A false result ends the run: it
	/// costs a life, resets scoring, resets the ad flag and returns to the title. A true result
	/// marks the question as answered and continues.
	/// </summary>
	void _OnFunFactButton() {

		BackendController.UserData data = BackendController.instance.myUserData;

		if (mode == Mode.Standard) {
			Application.LoadLevel("GameplayStandard");
		}
		else if (mode == Mode.Endless) {

			long highscore = data.GetOrSetEndlessHighscore();
			long previousHighscore = data.GetPreviousEndlessHighscore();

			if (!lastAnswerCorrect) {

				EndlessPopup popup = endlessFailPopup;
				if (highscore > previousHighscore) {
					popup = endlessPassPopup;
				}

				popup.Show((result) => {
					
					if (!result) {
						data.GetOrUpdateLives(-1, false);
						data.RestartEndlessScoring();
						PlayerPrefs.SetInt("DidUseEndlessAd", 0);
						OnBackButton();
					}
					else {
						data.GetOrUpdateViewedQuestionsEndless(question, true);
						
						Application.LoadLevel("GameplayStandard");
					}
				});
			}
			else {
				Application.LoadLevel("GameplayStandard");
			}
		}
	}

	void OnZoomBoosterButton()  {
		// The popup gets the count of remaining steps or clearable answers.
		zoomBoosterPopup.Show("zoom", UpdateZoomBooster(), (result) => {
			if (result) {
				ZoomBooster();
			}
		});
	}

	void OnClearBoosterButton() {
		clearBoosterPopup.Show("answer", UpdateClearBooster(), (result) => {
			if (result) {
				ClearBooster();
			}
		});
	}

	/// <summary>
	/// Shows an interstitial only when ads are enabled, the fun-fact button was not used and the
	/// last answer was wrong.
	/// </summary>
	void OnBackButton() {
		if (AdsController.instance.AdsEnabled() && !funFactButtonClicked && !lastAnswerCorrect) {
			AdsController.instance.ShowInterstitial((result) => {
				_OnBackButton();
			});
		}
		else {
			_OnBackButton();
		}

	}

	void _OnBackButton() {
		// Only unanswered or wrongly answered standard questions are stored, so they resume on
		// return.
		if (mode == Mode.Standard && !lastAnswerCorrect) {
			BackendController.instance.myUserData.StoreStandardQuestionState(question.number, area, answersSelected, answerIndices);
		}
		Application.LoadLevel("Title");
	}

	/// <summary>
	/// Both object sets are enabled first and then the other mode's set is disabled, so an object
	/// listed in both ends inactive. The holders stay hidden until UpdateUI shows them. User data
	/// is saved after SetQuestion.
	/// </summary>
	void Start() {

		if (mode == Mode.Standard) {
			AudioController.instance.PlayMusic("Standard_Mode", true);
		}

		if (mode == Mode.Endless) {
			AudioController.instance.PlayMusic("Standard_Mode", true);
		}

		// The true argument includes inactive buttons; answer buttons get no click sound here.
		foreach (Button button in GameObject.Find("MasterContainer").GetComponentsInChildren<Button>(true)) {
			if (button.gameObject.GetComponent<AnswerButton>() != null) {
				continue;
			}
			button.onClick.AddListener(delegate() {
				AudioController.instance.PlaySFX("ButtonClick");
			});
		}

		foreach (GameObject go in standardModeObjects) {
			go.SetActive(true);
		}
		foreach (GameObject go in endlessModeObjects) {
			go.SetActive(true);
		}

		if (mode != Mode.Standard) {
			foreach (GameObject go in standardModeObjects) {
				go.SetActive(false);
			}
		}
		if (mode != Mode.Endless) {
			foreach (GameObject go in endlessModeObjects) {
				go.SetActive(false);
			}
		}

		foreach (AnswerButton a in answerButtons) {
			a.OnAnswerSelectedEvent += OnAnswerButton;
		}

		funFactButton.onClick.AddListener(OnFunFactButton);
		zoomBoosterButton.onClick.AddListener(OnZoomBoosterButton);
		clearBoosterButton.onClick.AddListener(OnClearBoosterButton);
		backButtonStandard.onClick.AddListener(OnBackButton);
		backButtonEndless.onClick.AddListener(OnBackButton);

		imageHolder.SetActive(false);
		funFactHolder.SetActive(false);
		answerHolder.SetActive(false);

		SetQuestion();
		BackendController.instance.SaveMy();
	}

	/// <summary>
	/// Unsubscribes so answer events and button listeners no longer reach this destroyed
	/// controller.
	/// </summary>
	void OnDestroy() {
		instance = null;

		foreach (AnswerButton a in answerButtons) {
			a.OnAnswerSelectedEvent -= OnAnswerButton;
		}

		funFactButton.onClick.RemoveListener(OnFunFactButton);
		zoomBoosterButton.onClick.RemoveListener(OnZoomBoosterButton);
		clearBoosterButton.onClick.RemoveListener(OnClearBoosterButton);
		backButtonStandard.onClick.RemoveListener(OnBackButton);
		backButtonEndless.onClick.RemoveListener(OnBackButton);
	}

	/// <summary>
	/// Only answers not yet clicked become interactable again.
	/// </summary>
	void AllowInput() {

		foreach (AnswerButton a in answerButtons) {
			a.GetComponent<Button>().interactable = !a.clicked;
		}

		zoomBoosterButton.interactable = true;
		clearBoosterButton.interactable = true;
	}

	void Awake() {
		instance = this;
	}

	void Update() {
	}
}
