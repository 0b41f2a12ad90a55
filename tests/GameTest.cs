/*
 * Gives each test a fresh game: the constructor sends Console output to log, resets the engine and
 * backend client, and starts the program in a new temporary folder. Dispose resets again, restores
 * the console and deletes that folder. Console and engine are static, so the assembly runs tests
 * one at a time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the game as the example does, with a fresh engine, backend, PlayerPrefs and
/// data folder, and reads what it logs.
/// </summary>
public abstract class GameTest : IDisposable {
	protected readonly string dataPath = Path.Combine(Path.GetTempPath(), "quiz-test-" + Guid.NewGuid().ToString("N"));
	protected readonly StringWriter log = new StringWriter();
	readonly TextWriter console = Console.Out;

	protected GameTest() {
		Console.SetOut(log);
		Engine.Reset();
		GameUp.Client.Reset();
		Program.Start(dataPath);
	}

	public void Dispose() {
		Engine.Reset();
		Console.SetOut(console);
		Directory.Delete(dataPath, true);
	}

	protected static void Do(params string[] commands) {
		foreach (string command in commands) Assert.True(Program.Run(command), "can't do: " + command);
	}

	protected static BackendController.UserData Data { get { return BackendController.instance.myUserData; } }
	protected static GameplayController Game { get { return GameplayController.instance; } }

	/// <summary>
	/// Find skips inactive objects, and destroyed ones leave the engine's list, so Shown is false
	/// for a hidden popup and for a destroyed one.
	/// </summary>
	protected static bool Shown(string name) { return GameObject.Find(name) != null; }
	protected static string TextOf(string name) { return GameObject.Find(name).GetComponent<Text>().text; }
	protected static bool Locked(AnswerButton a) { return !a.GetComponent<Button>().interactable; }

	protected static AnswerButton Correct() { return Game.answerButtons.First(a => a._correct); }
	/// <summary>
	/// Skips clicked answers and buttons a clear booster deactivated, so each call picks another
	/// wrong answer.
	/// </summary>
	protected static AnswerButton Wrong() { return Game.answerButtons.First(a => !a._correct && !a.clicked && a.gameObject.activeSelf); }
	protected static void Answer(AnswerButton a) { Do("click " + a.gameObject.name); }
}
