// Stand-in for the analytics service: it writes each event and transaction it receives, with its
// parameters, to the log.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class AnalyticsService {

	public static void LogEvent(string userId, string name, Dictionary<string, object> parameters) {
		Debug.Log("Analytics: " + name + " by " + userId + " {" + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) + "}");
	}

	public static void LogTransaction(string userId, int cost, string itemType, string itemId, int amount) {
		Debug.Log("Analytics: transaction by " + userId + ": " + amount + " x " + itemType + "/" + itemId + " for " + cost + " coins");
	}
}
