// The host's part, which Unity plays in the real game: it builds the objects of each scene in code
// and sets their public fields, as the scene files would, runs the frames and takes typed commands:
// "click NAME", "wait SECONDS", "network on|off", "quit". Art and sound are blank placeholders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program {

	/// <summary>
	/// Each Engine.Frame call advances time by this fixed step. Frames turns seconds into a count
	/// of steps: 0.5 s / (1/30 s) gives 15 frames.
	/// </summary>
	public const float FrameTime = 1f / 30;

	public static void Main(string[] args) {
		// The first argument is the data folder, by default "animal-quiz" under the local
		// application data. The second is the content host; null leaves Start to use its own
		// default.
		Start(args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "animal-quiz"), args.Length > 1 ? args[1] : null);
		Console.WriteLine(Screen());
		string line;
		// The loop ends at the end of input, where ReadLine returns null, or on a line that reads
		// "quit" after trimming, so "quit" never reaches Run. Every other line is run, and the
		// screen is printed after it whether or not it was done.
		while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
			if (!Run(line)) Console.WriteLine("Can't do: " + line);
			Console.WriteLine(Screen());
		}
		Engine.Quit();
	}

	/// <summary>
	/// Points the game at its data folder and at the content host, by default stubs/content, makes
	/// the persistent controllers, loads the title and runs half a second of frames.
	/// </summary>
	public static void Start(string dataPath, string contentHost = null) {
		// Both settings are assigned before the controllers and the title scene below are built.
		Application.persistentDataPath = dataPath;
		Settings.contentHost = contentHost ?? new Uri(Path.Combine(AppContext.BaseDirectory, "content") + "/").AbsoluteUri;
		// IAPController.Start takes a copy of this catalog through FetchProducts, so prices must
		// be in it before that runs; entries added later never reach the copy.
		BillingStore.Catalog["coins_500"] = "$0.99";
		BillingStore.Catalog["coins_1500"] = "$1.99";
		// "GameplayStandard" is the scene TitleController.Play loads for both the standard and the
		// endless mode.
		SceneManager.Register("Title", BuildTitle);
		SceneManager.Register("GameplayStandard", BuildGameplay);
		// The controllers call DontDestroyOnLoad in Awake, so they outlive scene loads. They are
		// built before the title, whose buttons reach them through their static instances.
		Engine.Build(BuildControllers);
		SceneManager.Build("Title");
		Frames(0.5f);
	}

	/// <summary>
	/// Runs one command, then half a second of frames. False when the command can't be done.
	/// </summary>
	public static bool Run(string command) {
		// The split happens only at the first space, so "click Buy500" gives ["click", "Buy500"]
		// and a name containing spaces stays whole. A lone word gives one element and fails the
		// length check.
		string[] words = command.Trim().Split(' ', 2);
		// This stays 0 unless the command is a wait whose number parses; a failed TryParse also
		// leaves 0.
		float seconds = 0;
		// The number is parsed with the invariant culture, so "wait 1.5" works whatever the
		// machine's locale. Unknown verbs are not done.
		bool done = words.Length == 2 && (words[0] == "click" ? Click(words[1]) : words[0] == "network" ? Network(words[1]) : words[0] == "wait" && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds));
		// Frames run even when the command fails. "wait 2" runs 2.5 s, which is 75 frames; any
		// other command runs 15.
		Frames(seconds + 0.5f);
		return done;
	}

	static void Frames(float seconds) {
		// Rounding to the nearest frame count means "wait -1" gives -0.5 s, Math.Round(-15) = -15,
		// and so no frames at all.
		for (int i = 0; i < Math.Round(seconds / FrameTime); i++) Engine.Frame(FrameTime);
	}

	/// <summary>
	/// The device's network setting: "on" or "off".
	/// </summary>
	static bool Network(string state) {
		// Any word other than "off" makes the network reachable over the local network, but only
		// "on" and "off" count as done.
		Application.internetReachability = state == "off" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
		return state == "off" || state == "on";
	}

	/// <summary>
	/// Clicks the active, interactable button of that name.
	/// </summary>
	static bool Click(string name) {
		// The first match in Engine.Objects order wins. Inactive objects, objects without a Button
		// and locked buttons are all passed over, so clicking a locked button returns false.
		Button button = Engine.Objects.Where(g => g.name == name && g.activeInHierarchy).Select(g => g.GetComponent<Button>()).FirstOrDefault(b => b != null && b.interactable);
		if (button == null) return false;
		// The listeners are called directly, as a tap would call them.
		button.onClick.Invoke();
		return true;
	}

	/// <summary>
	/// Each active text with its object's name, each active button in brackets, and the question
	/// image's scale and position.
	/// </summary>
	public static string Screen() {
		// The "----" line separates one printed screen from the next.
		var lines = new List<string> { "----" };
		// An object that has both a Text and a Button adds two lines, so a button's own label
		// shows under its bracketed name.
		foreach (GameObject g in Engine.Objects.Where(g => g.activeInHierarchy)) {
			Text text = g.GetComponent<Text>();
			if (text != null) lines.Add(g.name + ": " + text.text);
			Button button = g.GetComponent<Button>();
			if (button != null) lines.Add("[" + g.name + "]" + (button.interactable ? "" : " (locked)"));
		}
		GameplayController game = GameplayController.instance;
		// The image line appears only while a gameplay controller exists and its image holder is
		// active in the hierarchy.
		if (game != null && game.imageHolder.activeInHierarchy) {
			Transform t = game.image.transform;
			// Adding 0f turns a negative zero into positive zero, so "-0" is never printed. The
			// formats give a scale of 1.25 as "1.25" and a position of 12.34 as "12.3".
			lines.Add(string.Format(CultureInfo.InvariantCulture, "image: scale {0:0.###} at ({1:0.#}, {2:0.#})", t.localScale.x, t.localPosition.x + 0f, t.localPosition.y + 0f));
		}
		return string.Join("\n", lines);
	}

	static void BuildControllers() {
		BackendController backend = new GameObject("BackendController").AddComponent<BackendController>();
		// File.ReadAllText throws when questions.csv is missing beside the program, which stops
		// the start-up.
		backend.questionsCSV = new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "questions.csv")));
		new GameObject("AdsController").AddComponent<AdsController>();
		new GameObject("AnalyticsController").AddComponent<AnalyticsController>();
		AudioController audio = new GameObject("AudioController").AddComponent<AudioController>();
		// Music and effects get separate sources on one object, so an effect never replaces the
		// playing music clip.
		audio.musicSource = audio.gameObject.AddComponent<AudioSource>();
		audio.sfxSource = audio.gameObject.AddComponent<AudioSource>();
		// AudioController finds clips by name, so these are the only names PlayMusic and PlaySFX
		// can play.
		audio.clips = new[] { "Standard_Mode", "ButtonClick", "CorrectAnswer", "WrongAnswer" }.Select(n => new AudioClip(n)).ToArray();
		new GameObject("FacebookController").AddComponent<FacebookController>();
		new GameObject("IAPController").AddComponent<IAPController>();
	}

	static void BuildTitle() {
		GameObject root = Root("TitleContainer");
		TitleController title = root.AddComponent<TitleController>();
		title.standardButton = Btn("Play", root);
		title.endlessButton = Btn("Endless", root);
		title.facebookButton = Btn("Facebook", root);
		title.storePopup = Store(root);
		// The store popup is built first because the no-more-lives popup keeps a reference to it.
		title.noMoreLivesPopup = NoMoreLives(root, title.storePopup);
		// The popup starts inactive. TitleController.Start calls Show, and the popup decides
		// whether it opens.
		title.ratePopup = Obj("RatePopup", root, false).AddComponent<RatePopup>();
		// This makes five buttons, Star1 to Star5.
		title.ratePopup.starButtons = Enumerable.Range(1, 5).Select(i => Btn("Star" + i, title.ratePopup.gameObject)).ToArray();
		Hud(root);
	}

	static void BuildGameplay() {
		GameObject root = Root("MasterContainer");
		GameplayController game = root.AddComponent<GameplayController>();
		game.imageHolder = Obj("ImageHolder", root);
		game.image = Obj("Image", game.imageHolder).AddComponent<Image>();
		((RectTransform)game.image.transform).sizeDelta = new Vector2(600, 600);
		game.backButtonStandard = Btn("Back", root);
		game.backButtonEndless = Btn("BackEndless", root);
		game.answerHolder = Obj("Answers", root);
		// This makes four answer buttons, Answer1 to Answer4, each with its own text child.
		game.answerButtons = Enumerable.Range(1, 4).Select(i => Answer("Answer" + i, game.answerHolder)).ToArray();
		game.funFactHolder = Obj("FunFact", root);
		game.funFactTitleText = Label("FunFactTitle", game.funFactHolder);
		game.funFactText = Label("FunFactText", game.funFactHolder);
		game.funFactButton = Btn("Next", game.funFactHolder);
		// The particles start hidden.
		game.funFactParticlesContainer = Obj("Particles", game.funFactHolder, false);
		game.zoomBoosterButton = Btn("ZoomBooster", root);
		game.clearBoosterButton = Btn("ClearBooster", root);
		// Both booster popups cost 60 coins.
		game.zoomBoosterPopup = Booster("Zoom", root, 60);
		game.clearBoosterPopup = Booster("Clear", root, 60);
		game.standardLevelText = Label("QuestionNumber", root);
		game.bottomBannerStandard = Obj("BannerStandard", root);
		game.bottomBannerEndless = Obj("BannerEndless", root);

		GameObject ladder = Obj("EndlessLadder", root);
		// Each rung returns its object and fills the matching text field through out. The rungs
		// run from two levels below the current level to two above it.
		game.endlessPrevLevel2Obj = Rung("Prev2", ladder, out game.endlessPrevLevel2Text);
		game.endlessPrevLevel1Obj = Rung("Prev1", ladder, out game.endlessPrevLevel1Text);
		game.endlessCurLevelObj = Rung("Current", ladder, out game.endlessLevelText);
		game.endlessNextLevel1Obj = Rung("Next1", ladder, out game.endlessNextLevel1Text);
		game.endlessNextLevel2Obj = Rung("Next2", ladder, out game.endlessNextLevel2Text);
		game.endlessHighscoreText = Label("EndlessBest", ladder);
		game.curLevelColor = new Color(1f, 0.8f, 0.2f);
		game.prevLevelColor = new Color(0.6f, 0.6f, 0.6f);
		game.nextLevelColor = new Color(1f, 1f, 1f);
		game.highscoreLevelColor = new Color(0.3f, 0.9f, 0.3f);

		game.standardModeObjects = new[] { game.backButtonStandard.gameObject, game.standardLevelText.gameObject, game.bottomBannerStandard };
		game.endlessModeObjects = new[] { game.backButtonEndless.gameObject, ladder, game.bottomBannerEndless };

		// Each scene builds its own store and no-more-lives popup, and the second again takes the
		// first.
		game.storePopup = Store(root);
		game.noMoreLivesPopup = NoMoreLives(root, game.storePopup);
		// The intro popup has no offers, so its pay and ad buttons, its level text and its ad text
		// stay null and its cost stays 0. The fail and pass popups cost 100 coins. The messages
		// are starting texts only.
		game.endlessIntroPopup = Endless("EndlessIntro", root, false, "Endless: one wrong answer ends the run");
		game.endlessFailPopup = Endless("EndlessFail", root, true, "You reached level 1");
		game.endlessPassPopup = Endless("EndlessPass", root, true, "New best: level 1!");
		Hud(root);
	}

	/// <summary>
	/// Coins, lives, the loading gate, the network warning and the banner strip, in both scenes.
	/// </summary>
	static void Hud(GameObject root) {
		CoinsBank bank = Obj("CoinsBank", root).AddComponent<CoinsBank>();
		bank.coinsText = Label("Coins", bank.gameObject);
		bank.buyButton = Btn("Store", bank.gameObject);
		LivesCounter lives = Obj("Lives", root).AddComponent<LivesCounter>();
		// This makes five hearts, Heart1 to Heart5, each showing "<3".
		lives.heartObjects = Enumerable.Range(1, 5).Select(i => Label("Heart" + i, lives.gameObject, "<3").gameObject).ToArray();
		lives.timerText = Label("LivesTimer", lives.gameObject);
		LoadingGate gate = Obj("LoadingGate", root).AddComponent<LoadingGate>();
		gate.text = Label("LoadingText", gate.gameObject);
		OkayPopup noNetwork = Obj("NoNetworkPopup", root, false).AddComponent<OkayPopup>();
		Label("NoNetworkMessage", noNetwork.gameObject, "No internet connection");
		noNetwork.okButton = Btn("NoNetworkOk", noNetwork.gameObject);
		Obj("NetworkMonitor", root).AddComponent<NetworkMonitor>().noNetworkPopup = noNetwork;
		// The banner resizer is handed the scene root's own rect, sized 1080 by 1920 in Root.
		root.AddComponent<BannerResizer>().container = (RectTransform)root.transform;
	}

	static StorePopup Store(GameObject parent) {
		StorePopup popup = Obj("StorePopup", parent, false).AddComponent<StorePopup>();
		// Both app-store packs carry a product id and a coin count. The free-coins item has no
		// product and is marked as a video reward, so StorePopup pays its 10 coins after a video.
		popup.storeButtons = new[] {
			StoreItem("Buy500", popup.gameObject, "coins_500", 500, false),
			StoreItem("Buy1500", popup.gameObject, "coins_1500", 1500, false),
			StoreItem("FreeCoins", popup.gameObject, null, 10, true),
		};
		popup.closeButton = Btn("StoreClose", popup.gameObject);
		return popup;
	}

	static StoreButton StoreItem(string name, GameObject parent, string product, int coins, bool video) {
		// The StoreButton sits on the same object as the Button from Btn, and its price label is
		// an empty child named after it, such as "Buy500Price".
		StoreButton item = Btn(name, parent).gameObject.AddComponent<StoreButton>();
		item.IAPProduct = product;
		item.CoinsReward = coins;
		item.videoReward = video;
		item.costText = Label(name + "Price", item.gameObject);
		return item;
	}

	static NoMoreLivesPopup NoMoreLives(GameObject parent, StorePopup store) {
		NoMoreLivesPopup popup = Obj("NoMoreLivesPopup", parent, false).AddComponent<NoMoreLivesPopup>();
		popup.livesText = Label("LivesLeft", popup.gameObject);
		popup.timerText = Label("NextLife", popup.gameObject);
		popup.refillButton = Btn("Refill", popup.gameObject);
		popup.watchAdButton = Btn("WatchAd", popup.gameObject);
		// The ad text is a child of the watch-ad button, so it shows and hides with that button.
		popup.adText = Label("WatchAdText", popup.watchAdButton.gameObject);
		popup.closeButton = Btn("LivesClose", popup.gameObject);
		popup.storePopup = store;
		return popup;
	}

	static BoosterPopup Booster(string name, GameObject parent, int cost) {
		// Names take the given prefix, so "Zoom" gives ZoomPopup, ZoomLeft, ZoomPay, ZoomAd,
		// ZoomAdText and ZoomClose.
		BoosterPopup popup = Obj(name + "Popup", parent, false).AddComponent<BoosterPopup>();
		popup.cost = cost;
		popup.remainingText = Label(name + "Left", popup.gameObject);
		popup.payButton = Btn(name + "Pay", popup.gameObject);
		popup.adButton = Btn(name + "Ad", popup.gameObject);
		popup.adText = Label(name + "AdText", popup.adButton.gameObject);
		popup.closeButton = Btn(name + "Close", popup.gameObject);
		return popup;
	}

	static EndlessPopup Endless(string name, GameObject parent, bool offers, string message) {
		EndlessPopup popup = Obj(name, parent, false).AddComponent<EndlessPopup>();
		// Without offers, scoreText1, payButton, adButton and adText stay null and cost stays 0.
		if (offers) {
			popup.scoreText1 = Label(name + "Level", popup.gameObject);
			popup.payButton = Btn(name + "Pay", popup.gameObject);
			popup.cost = 100;
			popup.adButton = Btn(name + "Ad", popup.gameObject);
			popup.adText = Label(name + "AdText", popup.adButton.gameObject);
		}
		popup.scoreText2 = Label(name + "Message", popup.gameObject, message);
		popup.closeButton = Btn(name + "Close", popup.gameObject);
		return popup;
	}

	static AnswerButton Answer(string name, GameObject parent) {
		AnswerButton answer = Btn(name, parent).gameObject.AddComponent<AnswerButton>();
		answer.answerText = Label(name + "Text", answer.gameObject);
		return answer;
	}

	static GameObject Rung(string name, GameObject parent, out Text text) {
		GameObject rung = Obj(name, parent);
		// The rung carries an Image beside its level text.
		rung.AddComponent<Image>();
		text = Label(name + "Level", rung);
		return rung;
	}

	static GameObject Root(string name) {
		GameObject root = new GameObject(name);
		((RectTransform)root.transform).sizeDelta = new Vector2(1080, 1920);
		return root;
	}

	static GameObject Obj(string name, GameObject parent, bool active = true) {
		// Every object made here is a child of parent. Popups pass false, so they start hidden
		// until something shows them.
		GameObject g = new GameObject(name, parent.transform);
		g.SetActive(active);
		return g;
	}

	static Text Label(string name, GameObject parent, string text = "") {
		// The default text is empty; the game fills it in later.
		Text label = Obj(name, parent).AddComponent<Text>();
		label.text = text;
		return label;
	}

	static Button Btn(string name, GameObject parent) {
		GameObject g = Obj(name, parent);
		// Each button gets an Image as well as the Button.
		g.AddComponent<Image>();
		return g.AddComponent<Button>();
	}
}
