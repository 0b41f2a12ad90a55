/*
 * Collects event parameters per event name and sends them, with the device's id, to
 * AnalyticsService. BuildEvent adds one key at a time, LogEvent sends what has been built for that
 * name, and ResetEvent starts a name over. The id is made once and kept in PlayerPrefs under
 * "device_id", so every later run reuses it.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Events are built up parameter by parameter and then sent to the analytics service.
/// </summary>
public class AnalyticsController : MonoBehaviour {

	public static AnalyticsController instance;

	// Unique id of the device, kept across runs
	public static string userId;
	public static string platform = System.Environment.OSVersion.Platform.ToString();
	public static string os = System.Environment.OSVersion.VersionString;
	public static string version = "1.0";

	/// <summary>
	/// Parameters per event name. LogEvent does not clear them, so they are sent again with the
	/// next log of that name until ResetEvent empties them.
	/// </summary>
	private Dictionary<string, Dictionary<string, object>> events = new Dictionary<string, Dictionary<string, object>>();

	void Awake() {
		instance = this;
		DontDestroyOnLoad(gameObject);

		userId = PlayerPrefs.GetString("device_id");
		if (string.IsNullOrEmpty(userId)) {
			// The "N" format gives 32 hex digits with no hyphens.
			userId = System.Guid.NewGuid().ToString("N");
			PlayerPrefs.SetString("device_id", userId);
		}
	}

	public void ResetEvent(string name) {
		events[name] = new Dictionary<string, object>();
	}

	public void BuildEvent(string name, string key, object value) {
		if (!events.ContainsKey(name)) {
			// A name never built or reset gets an empty set first, so logging an unknown event
			// sends no parameters instead of failing the lookup.
			ResetEvent(name);
		}
		events[name][key] = value;
	}

	public void LogEvent(string name) {
		if (!events.ContainsKey(name)) {
			ResetEvent(name);
		}
		AnalyticsService.LogEvent(userId, name, events[name]);
	}

	public void LogTransaction(int cost, string itemType, string itemId, int amount = 1) {
		AnalyticsService.LogTransaction(userId, cost, itemType, itemId, amount);
	}
}
