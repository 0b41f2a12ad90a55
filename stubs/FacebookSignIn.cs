// Stand-in for Facebook sign-in: it signs in one local test account (its id and first name are the
// settings below) with a new token of that account, and contacts nothing.
using System;
using System.Collections.Generic;

public static class FacebookSignIn {

	public static string TestUserId = "100000000000001";
	public static string TestFirstName = "Robin";

	static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

	/// <summary>
	/// Calls back with success, token, user id and first name.
	/// </summary>
	public static void Login(Action<bool, string, string, string> callback) {
		string token = Guid.NewGuid().ToString("N");
		tokens[token] = TestUserId;
		callback(true, token, TestUserId, TestFirstName);
	}

	public static void Logout(string token) { tokens.Remove(token); }

	/// <summary>
	/// The user a token was given to, or null for a token it never gave or took back.
	/// </summary>
	public static string UserForToken(string token) { return tokens.TryGetValue(token, out var user) ? user : null; }
}
