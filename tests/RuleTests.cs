/*
 * Checks game rules by calling the backend's user data, CSV parsing, question loading and question
 * picking directly, and by playing through the inherited test helpers for the ad and resume cases.
 * The lives tests set next_life_at ticks by hand to steer refills, and the picking test fills
 * PlayerPrefs first so that every question and area already counts as recently viewed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules the jobs rest on: lives, player data merges, the question CSV, question picking,
/// video waits and resumed questions.
/// </summary>
public class RuleTests : GameTest {

	/// <summary>
	/// The quoted difficulty column holds a comma, so it only stays one column if quote runs are
	/// kept.
	/// </summary>
	const string Header = "#,Image URL,Fun Fact,Fun Fact Title,Area ID,Area Coordinates,\"Difficulty (1-5, 5 hardest)\",Correct Answer,Wrong Answer 1,Wrong Answer 2,Wrong Answer 3\n";

	[Fact]
	public void LivesStayWithinZeroToFiveAndTheTimerRunsOnlyWhileOneIsMissing() {
		var d = new BackendController.UserData();
		// Losing seven lives clamps the count at 0 and sets a refill deadline in the future.
		Assert.Equal(0, d.GetOrUpdateLives(-7));
		long started = (long)d.data["next_life_at"];
		Assert.True(started > DateTime.UtcNow.Ticks);
		d.GetOrUpdateLives(-1);
		// A further loss while the timer runs keeps the earlier deadline.
		Assert.Equal(started, d.data["next_life_at"]);
		Assert.Equal(5, d.GetOrUpdateLives(9));
		Assert.Equal(0L, d.data["next_life_at"]);
	}

	[Fact]
	public void TimeToNextLifeReadsAsMinutesAndSecondsAndOverdueLivesCatchUp() {
		var d = new BackendController.UserData();
		d.GetOrUpdateLives(-1);
		// 150.5 seconds ahead reads as 2m 30s, since the part-second is dropped.
		d.data["next_life_at"] = DateTime.UtcNow.Ticks + 1505 * TimeSpan.TicksPerSecond / 10;
		Assert.Equal("2m 30s", d.GetAndUpdateTimeUntilNextLife());

		d.GetOrUpdateLives(-3);
		// Lives are now 1 and the deadline is 2.5 periods past, so refills were due 2.5, 1.5 and
		// 0.5 periods ago. That lifts lives to 4 with half a period left, and the pattern accepts
		// 14 or 15 minutes.
		d.data["next_life_at"] = DateTime.UtcNow.Ticks - Settings.lifeRefillTime * 5 / 2;
		Assert.Matches(@"^1[45]m \d+s$", d.GetAndUpdateTimeUntilNextLife());
		Assert.Equal(4, d.GetOrUpdateLives());
	}

	[Fact]
	public void MergeTakesAnotherAccountsDataOverHigherLocalValues() {
		var local = new BackendController.UserData();
		var remote = new BackendController.UserData();
		local.data["coins"] = 100L;
		remote.data["lives"] = 2L;
		local.data["next_life_at"] = 50L;
		local.data["facebook_id"] = "1";
		remote.data["facebook_id"] = "2";
		remote.data["coins"] = 10L;
		remote.data["next_life_at"] = 90L;
		// Remote values replace local ones even when lower, as with coins going from 100 to 10,
		// and keys found only on the remote side are added.
		local.Merge(remote);
		Assert.Equal(10L, local.data["coins"]);
		Assert.Equal(2L, local.data["lives"]);
		Assert.Equal(90L, local.data["next_life_at"]);
	}

	[Fact]
	public void CsvQuoteRunsKeepCommasAndQuotesAndShortLinesAreDropped() {
		// Doubled quotes collapse to one, both \r\n and \n end lines, and the two-field line is
		// dropped, so one row remains.
		var row = Assert.Single(BackendController.ParseCSV("a,\"b, c\",d\r\n\"x,1\",\"say \"\"hi\"\"\",\"\"\"q\"\"\"\r\nshort,line\n"));
		Assert.Equal("x,1", row["a"]);
		Assert.Equal("say \"hi\"", row["b, c"]);
		Assert.Equal("\"q\"", row["d"]);
	}

	[Fact]
	public void InvalidQuestionGroupsAreSkipped() {
		// Rows 1 to 3 each lack a wrong answer, a third coordinate or a title. The blank-numbered
		// row adds area Ear to question 4, reusing Cat as its correct answer.
		var questions = BackendController._LoadQuestionsFromCSV(Header
			+ "1,a.png,Fact,Cat,Eye,0.5;0.5;0.2,1,Cat,Dog,Fox,\n"
			+ "2,b.png,Fact,Cat,Eye,0.5;0.5,1,Cat,Dog,Fox,Owl\n"
			+ "3,c.png,Fact,,Eye,0.5;0.5;0.2,1,Cat,Dog,Fox,Owl\n"
			+ "4,d.png,Fact,Cat,Eye,0.5;0.5;0.2,1,Cat,Dog,Fox,Owl\n"
			+ ",,Fact 2,,Ear,,,,Dog,Fox,Owl\n");
		Assert.Equal(new[] { 4 }, questions.Keys);
		Assert.Equal(new List<float> { 0.5f, 0.5f, 2f }, questions[4].areas["Ear"]);
		Assert.Equal("Cat", questions[4].answers["Ear"][0]);
	}

	[Fact]
	public void RecentlyViewedQuestionsAndAreasStartAgainWhenAllAreUsed() {
		// Collects every question numbered below 1000 that the lookup finds.
		var all = Enumerable.Range(0, 1000).Select(BackendController.instance.GetQuestionByNumber).Where(q => q != null).ToList();
		PlayerPrefs.SetString("recentQuestions", string.Concat(all.Select(q => q.number + ";")));
		foreach (var q in all) PlayerPrefs.SetString("recentAreas-" + q.number, string.Concat(q.areas.Keys.Select(a => a + ";")));

		BackendController.Question got = null;
		string area = null;
		BackendController.instance.GetRandomQuestion((q, a) => { got = q; area = a; }, true);
		Do("wait 0");
		// After the lists reset, they hold only the new pick.
		Assert.Equal(got.number + ";", PlayerPrefs.GetString("recentQuestions"));
		Assert.Equal(area + ";", PlayerPrefs.GetString("recentAreas-" + got.number));
	}

	[Fact]
	public void AVideoKindWithoutALimitNeverWaits() {
		AdsController ads = AdsController.instance;
		// Shows the video with an empty kind and no callback.
		ads.ShowCoinsVideo(null, "");
		Assert.True(ads.CanShowCoinsVideo(""));
	}

	[Fact]
	public void AResumedQuestionKeepsTheAnswersChosenAfterTheResume() {
		Do("click Play");
		Answer(Wrong());
		Answer(Wrong());
		Do("click Back", "click Play");
		Answer(Wrong());
		Do("click Back", "click Play");
		// Two wrong answers from before the first resume and one after it all stay locked.
		Assert.Equal(3, Game.answerButtons.Count(Locked));
	}
}
