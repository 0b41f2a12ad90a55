/*
 * Plays the game through its scenes with text commands, one test per job: loading questions,
 * answering, lives, boosters, endless runs, the store, rating, Facebook linking, saved data, the
 * network warning and the question CSV. Each test starts from a fresh game with 150 coins, five
 * lives and question 196 first, so costs can be traced from known numbers. Wait commands give
 * timed steps time to finish before a check.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// One test a job of the game, played through the example's scenes as a player would.
/// </summary>
public class JobTests : GameTest {

	[Fact]
	public void StartLoadsQuestionsLogsInAndShowsTheTitle() {
		Assert.Contains("Loading bundled XML questions.", log.ToString());
		Assert.Contains("Saved questions CSV file", log.ToString());
		Assert.NotNull(BackendController.instance.GetQuestionByNumber(500));
		Assert.Equal("2", BackendController.GetQuestionCSVVersion());
		Assert.True(BackendController.instance.hasStarted);
		Assert.True(BackendController.instance.IsLoggedIn);
		Assert.Equal("150", TextOf("Coins"));
		Assert.Equal(5, Enumerable.Range(1, 5).Count(i => Shown("Heart" + i)));

		// Quit saves PlayerPrefs before Reset, so the second start in the same folder finds the
		// stored CSV version and doesn't save it again.
		Engine.Quit();
		Engine.Reset();
		log.GetStringBuilder().Clear();
		Program.Start(dataPath);
		Assert.Contains("found newer version stored", log.ToString());
		Assert.DoesNotContain("Saved questions CSV file", log.ToString());

		// A content host that has version 3 but fails the question set with an error page.
		using var host = new HttpListener();
		// 49152 plus Next(10000) gives a port from 49152 to 59151, which makes a clash with
		// another listener less likely; HttpListener needs the trailing slash.
		host.Prefixes.Add("http://localhost:" + (49152 + System.Random.Shared.Next(10000)) + "/");
		host.Start();
		// Serves requests on a background task until the listener stops: version.txt gets 200 with
		// "3" and every other path gets 500.
		Task.Run(() => {
			while (host.IsListening) {
				HttpListenerContext c = host.GetContext();
				bool version = c.Request.Url.AbsolutePath.EndsWith("version.txt");
				c.Response.StatusCode = version ? 200 : 500;
				c.Response.Close(Encoding.UTF8.GetBytes(version ? "3" : "Internal Server Error"), false);
			}
		});
		Engine.Quit();
		Engine.Reset();
		// Version 3's failed download must leave version 2 and its questions in place.
		Program.Start(dataPath, host.Prefixes.First());
		Assert.Equal("2", BackendController.GetQuestionCSVVersion());
		Assert.NotNull(BackendController.instance.GetQuestionByNumber(500));
	}

	[Fact]
	public void StandardPlayAnswersAQuestionAndMovesOn() {
		log.GetStringBuilder().Clear();
		Do("click Play");
		// (?s) lets the dots span log lines, so the pattern checks only the order: indicator on,
		// question 196 shown, then indicator off.
		Assert.Matches(@"(?s)Activity indicator on \(Large\).*Showing question 196.*Activity indicator off", log.ToString());
		Assert.False(Shown("LoadingGate"));
		Assert.Equal(196, GameplayController.question.number);
		Assert.Equal("Comb", GameplayController.area);
		Assert.Equal(1.25f, Game.image.transform.localScale.x, 3);

		Answer(Correct());
		Assert.Contains("Audio: CorrectAnswer", log.ToString());
		Assert.Matches(@"Analytics: question by \w+ \{questionId=196, zoomArea=Comb, mode=Standard, clearBooster=0, zoomBooster=0, wrongAnswers=0\}", log.ToString());
		// Two seconds let the zoom-out finish: scale 1.25 becomes 0.25, one standard question
		// counts as viewed and the fun fact shows.
		Do("wait 2");
		Assert.Equal(0.25f, Game.image.transform.localScale.x, 3);
		Assert.Equal(1, Data.GetOrUpdateViewedQuestionsStandard());
		Assert.StartsWith("A rooster's comb", TextOf("FunFactText"));

		// The test relies on question 291 coming next, with the counter at 2.
		Do("click Next");
		Assert.Equal(291, GameplayController.question.number);
		Assert.Equal("Stripes", GameplayController.area);
		Assert.Equal("2", TextOf("QuestionNumber"));
	}

	[Fact]
	public void WrongAnswersCostLivesAndTheQuestionResumes() {
		Do("click Play");
		// One wrong answer takes lives from 5 to 4 and locks only that button, leaving three open.
		AnswerButton wrong = Wrong();
		Answer(wrong);
		Assert.Equal(4, Data.GetOrUpdateLives());
		Assert.True(Locked(wrong));
		Assert.Equal(3, Game.answerButtons.Count(a => !Locked(a)));

		// At 1 life the next wrong answer leaves none and opens NoMoreLivesPopup. The answer order
		// is kept so the resumed question can be checked for the same order and both wrong answers
		// still locked.
		Data.GetOrUpdateLives(-3);
		string[] order = Game.answerButtons.Select(a => a.answerText.text).ToArray();
		Answer(Wrong());
		Do("wait 1");
		Assert.True(Shown("NoMoreLivesPopup"));
		Do("click LivesClose", "wait 0.5");
		Assert.True(TitleController.instance != null);

		Data.GetOrUpdateLives(5);
		Do("click Play");
		Assert.Equal(196, GameplayController.question.number);
		Assert.Equal(order, Game.answerButtons.Select(a => a.answerText.text).ToArray());
		Assert.Equal(2, Game.answerButtons.Count(Locked));
	}

	[Fact]
	public void BoostersZoomOutAndClearAnAnswerForCoinsOrAVideo() {
		// Traced from 150 coins: a paid zoom costs 60 (to 90) and takes 0.2 off the scale (1.25 to
		// 1.05); a paid clear costs 60 more (to 30) and hides one answer.
		Do("click Play", "click ZoomBooster");
		Assert.Equal("5", TextOf("ZoomLeft"));
		Do("click ZoomPay", "wait 1");
		Assert.Equal(90, Data.GetOrUpdateCoins());
		Assert.Equal(1.05f, Game.image.transform.localScale.x, 3);

		Do("click ClearBooster", "click ClearPay");
		Assert.Equal(30, Data.GetOrUpdateCoins());
		Assert.Equal(3, Game.answerButtons.Count(a => a.gameObject.activeSelf));

		// The video options do the same for free: scale 1.05 to 0.85 and a second answer hidden.
		// The clear video then shows a countdown under an hour; 59m 5\ds passes only within ten
		// seconds of it starting.
		Do("click ZoomBooster", "click ZoomAd", "wait 1");
		Assert.Equal(0.85f, Game.image.transform.localScale.x, 3);
		Do("click ClearBooster", "click ClearAd");
		Assert.Equal(2, Game.answerButtons.Count(a => a.gameObject.activeSelf));
		Do("click ClearBooster");
		Assert.Matches(@"^59m 5\ds$", TextOf("ClearAdText"));
		// With 30 coins the 60-coin zoom opens the store over the zoom popup and charges nothing.
		Do("click ClearClose", "click ZoomBooster", "click ZoomPay");
		Assert.True(Shown("StorePopup"));
		Assert.True(Shown("ZoomPopup"));
		Assert.Equal(30, Data.GetOrUpdateCoins());
	}

	[Fact]
	public void EndlessRunClimbsContinuesAndEnds() {
		Do("click Endless");
		Assert.Equal(GameplayController.Mode.Endless, GameplayController.mode);
		Assert.True(Shown("EndlessIntro"));
		Assert.Equal("Level 1", TextOf("CurrentLevel"));
		Assert.Equal("Level 1", TextOf("EndlessBest"));
		Do("click EndlessIntroClose");

		Answer(Wrong());
		Do("wait 2", "click Next");
		Assert.True(Shown("EndlessFail"));
		// Continuing costs 100 coins (150 to 50) and moves on to level 2.
		Do("click EndlessFailPay");
		Assert.Equal(50, Data.GetOrUpdateCoins());
		Assert.Equal("Level 2", TextOf("CurrentLevel"));

		Answer(Correct());
		// The score is 2 after the paid continue at level 1 and a correct answer at level 2.
		Assert.Equal(2, Data.GetEndlessScore());
		Do("wait 2", "click Next");
		Assert.Equal("Level 3", TextOf("CurrentLevel"));

		Answer(Wrong());
		// At 50 coins the pass opens the store over EndlessPass without charging; a watched video
		// continues to level 4 instead.
		Do("wait 2", "click Next", "click EndlessPassPay");
		Assert.True(Shown("StorePopup"));
		Assert.True(Shown("EndlessPass"));
		Assert.Equal(50, Data.GetOrUpdateCoins());
		Do("click StoreClose", "click EndlessPassAd");
		Assert.Contains("rewarded video (endless) watched to the end", log.ToString());
		Assert.Equal("Level 4", TextOf("CurrentLevel"));

		// The video is offered once per run. Closing the pass ends the run: one life lost (5 to
		// 4), score back to 0, and 3 kept as the previous highscore.
		Answer(Wrong());
		Do("wait 2", "click Next");
		Assert.True(Shown("EndlessPass"));
		Assert.False(Shown("EndlessPassAd"));
		Do("click EndlessPassClose");
		Assert.Equal(4, Data.GetOrUpdateLives());
		Assert.Equal(0, Data.GetEndlessScore());
		Assert.Equal(3, Data.GetPreviousEndlessHighscore());
		Assert.True(TitleController.instance != null);

		// A second click on Next shows the popup again, with the same level.
		Do("click Endless", "click EndlessIntroClose");
		// Ten correct answers from level 1 reach level 11, above the stored 3, so the message
		// names level 11 as the new best.
		for (int level = 1; level <= 10; level++) {
			Answer(Correct());
			Do("wait 2", "click Next");
		}
		Answer(Wrong());
		Do("wait 2", "click Next", "click Next");
		Assert.Equal("New best: level 11!", TextOf("EndlessPassMessage"));
	}

	[Fact]
	public void LivesRefillOverTimeForCoinsAndForAVideo() {
		// Below five lives a timer shows minutes and seconds; a next_life_at one tick in the past
		// (UTC ticks) makes the next frame restore the life, showing FULL.
		Data.GetOrUpdateLives(-1);
		Do("wait 0");
		Assert.Matches(@"^\d+m \d+s$", TextOf("LivesTimer"));
		Data.data["next_life_at"] = DateTime.UtcNow.Ticks - 1;
		Do("wait 0");
		Assert.Equal("FULL", TextOf("LivesTimer"));
		Assert.True(Shown("Heart5"));

		Data.GetOrUpdateLives(-5);
		// At 0 lives and 150 coins a refill opens the store and charges nothing; after 150 more
		// (300), a refill costs 200, leaving 100 and five lives.
		Do("click Play", "click Refill");
		Assert.Equal(0, Data.GetOrUpdateLives());
		Assert.Equal(150, Data.GetOrUpdateCoins());
		Assert.True(Shown("StorePopup"));
		Data.GetOrUpdateCoins(150);
		Do("click StoreClose", "click Refill");
		Assert.Equal(5, Data.GetOrUpdateLives());
		Assert.Equal(100, Data.GetOrUpdateCoins());

		Data.GetOrUpdateLives(-5);
		// A video refill gives one life and closes the popup.
		Do("click Play", "click WatchAd");
		Assert.Equal(1, Data.GetOrUpdateLives());
		Assert.False(Shown("NoMoreLivesPopup"));
	}

	[Fact]
	public void StoreSellsCoinsGivesFreeCoinsAndTurnsAdsOff() {
		Do("click Play");
		Answer(Correct());
		Do("wait 2", "click Next");
		Assert.Contains("interstitial shown", log.ToString());

		Do("click Store");
		Assert.Equal("$0.99", TextOf("Buy500Price"));
		Assert.Equal("+10 Free Coins", TextOf("FreeCoinsPrice"));
		// The gameplay root is 1781 high while ads are on and 1920 once they are off.
		Assert.Equal(1781, ((RectTransform)Game.transform).sizeDelta.y);

		// An unpaid purchase changes nothing; after PayNextPurchaseForTest, buying adds 500 coins
		// (150 to 650) and turns ads off.
		Do("click Buy500");
		Assert.Equal(150, Data.GetOrUpdateCoins());
		Assert.True(AdsController.instance.AdsEnabled());

		BillingStore.PayNextPurchaseForTest();
		Do("click Buy500");
		Assert.Equal(650, Data.GetOrUpdateCoins());
		Assert.False(AdsController.instance.AdsEnabled());
		Assert.Equal(1920, ((RectTransform)Game.transform).sizeDelta.y);

		// Free coins add 10 (to 660) and start a cooldown under an hour, during which Run can't
		// click the button and returns false.
		Do("click FreeCoins");
		Assert.Equal(660, Data.GetOrUpdateCoins());
		Assert.Matches(@"^59m 5\ds$", TextOf("FreeCoinsPrice"));
		Assert.False(Program.Run("click FreeCoins"));
	}

	[Fact]
	public void RatePopupOpensOnceAfterFiveQuestionsAndPaysForAStar() {
		Assert.False(Shown("RatePopup"));
		// Five viewed standard questions make Back open RatePopup. Two stars still pay 100 coins
		// (150 to 250) and open a mail link.
		Data.data["number_viewed_standard"] = 5L;
		Do("click Play", "click Back");
		Assert.True(Shown("RatePopup"));
		Do("click Star2");
		Assert.Equal(250, Data.GetOrUpdateCoins());
		Assert.Contains("OpenURL: mailto:support@company.example", log.ToString());

		Do("click Play", "click Back");
		Assert.False(Shown("RatePopup"));

		// The popup opens once; resetting DidRateGame lets it open again, and five stars open the
		// rating link.
		PlayerPrefs.SetInt("DidRateGame", 0);
		Do("click Play", "click Back", "click Star5");
		Assert.Contains("OpenURL: http://links.example/rate", log.ToString());
	}

	[Fact]
	public void FacebookSignInLinksTheGamerAndSignOutUnlinks() {
		// A first click links the Facebook login to the current account and takes its first name
		// as the display name; a second click unlinks and signs out.
		Do("click Facebook");
		Assert.Contains("linking to the current account", log.ToString());
		Assert.Contains("Successfully linnked Facebook account!", log.ToString());
		Assert.Equal(FacebookSignIn.TestFirstName, BackendController.instance.myPublicProfile.GetDisplayName());

		Do("click Facebook");
		Assert.Contains("Unlinked Facebook account.", log.ToString());
		Assert.False(FacebookController.instance.IsLoggedIn());
	}

	[Fact]
	public void PlayerDataIsSavedLoadedAndOtherProfilesAreCached() {
		GameUp.SessionClient session = null;
		// Logs in with the game's own anonymous id to read and write its datastore directly. The
		// test relies on callbacks running before each call returns. Saved coins are 150 plus 25.
		GameUp.Client.LoginAnonymous(AnalyticsController.userId, s => session = s, null);
		Data.GetOrUpdateCoins(25);
		Data.data["next_life_at"] = 9L;
		BackendController.instance.SaveMy();
		long savedCoins = 0;
		session.DatastoreGet("userdata", "myuserdatastoragekey", "me", o => savedCoins = (long)o.Data["coins"], null);
		Assert.Equal(175, savedCoins);

		var remote = new BackendController.UserData();
		remote.data["coins"] = 400L;
		remote.data["next_life_at"] = 7L;
		session.DatastorePut("userdata", "myuserdatastoragekey", remote.data, GameUp.DatastorePermission.OwnerReadWrite, () => { }, null);
		// LoadMy replaces local data with the stored copy, next_life_at included.
		BackendController.instance.LoadMy(null);
		Assert.Equal(400, Data.GetOrUpdateCoins());
		Assert.Equal(7L, Data.data["next_life_at"]);

		// With the cache cleared, the first lookup reads "Sam" from the datastore; after the
		// rename to "Kim", the second lookup still returns "Sam", so it comes from the cache.
		BackendController.instance.ClearPublicProfileCache();
		GameUp.Client.LoginAnonymous("other device", s => session = s, null);
		var profile = new BackendController.PublicProfile();
		profile.data["player_id"] = "other";
		profile.data["display_name"] = "Sam";
		session.DatastorePut("profiles", "mypublicprofilestoragekey", profile.data, GameUp.DatastorePermission.PublicReadOwnerWrite, () => { }, null);
		BackendController.PublicProfile loaded = null;
		BackendController.instance.LoadOtherPublicProfile("other", p => loaded = p);
		Assert.Equal("Sam", loaded.GetDisplayName());

		profile.data["display_name"] = "Kim";
		session.DatastorePut("profiles", "mypublicprofilestoragekey", profile.data, GameUp.DatastorePermission.PublicReadOwnerWrite, () => { }, null);
		BackendController.instance.LoadOtherPublicProfile("other", p => loaded = p);
		Assert.Equal("Sam", loaded.GetDisplayName());
	}

	[Fact]
	public void NoNetworkWarningOpensOnceUntilClosed() {
		// The warning opens within a second of losing the network. After OK it stays shut while
		// the network is on, and opens again when the network goes off again.
		Do("network off", "wait 1");
		Assert.True(Shown("NoNetworkPopup"));
		Do("network on", "click NoNetworkOk", "wait 2");
		Assert.False(Shown("NoNetworkPopup"));
		Do("network off", "wait 1");
		Assert.True(Shown("NoNetworkPopup"));
	}

	[Fact]
	public void QuestionCsvReadsBackWhatItWrites() {
		BackendController.Question q = BackendController.instance.GetQuestionByNumber(196);
		// Parsing one question's CSV gives a map keyed by question number, and each field compared
		// must match the original.
		BackendController.Question back = BackendController._LoadQuestionsFromCSV(q.SerializeToCSV())[196];
		Assert.Equal(q.imageURL, back.imageURL);
		Assert.Equal(q.factTitle, back.factTitle);
		Assert.Equal(q.funFacts, back.funFacts);
		Assert.Equal(q.answers, back.answers);
		Assert.Equal(q.areas, back.areas);
		Assert.Equal(q.difficulties, back.difficulties);
	}
}
