// Stand-in for GameUp, the client library of the game backend server: a plain in-process backend.
// Gamers are made by anonymous id, sessions are gamer ids, the datastore keeps a JSON copy of each
// write per table, key and owner with the time of the write, and Facebook accounts are linked to
// gamers by the user that FacebookSignIn (the sign-in stand-in) gave the token to. Callbacks run
// at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Facebook.MiniJSON;

namespace GameUp {

	public enum DatastorePermission { PublicReadOwnerWrite, OwnerReadWrite }

	public class DatastoreObject {
		public Dictionary<string, object> Data;
		public override string ToString() { return Json.Serialize(Data); }
	}

	public class DatastoreSearchResultList {
		public List<DatastoreObject> Results = new List<DatastoreObject>();
		public int Count { get { return Results.Count; } }
	}

	class Record {
		public string table, owner, json;
		public DatastorePermission permission;
		public long updatedAt;
		public DatastoreObject ToObject() { return new DatastoreObject { Data = (Dictionary<string, object>)Json.Deserialize(json) }; }
	}

	public class SessionClient {
		internal readonly string gamerId;

		internal SessionClient(string gamerId) { this.gamerId = gamerId; }

		public string Serialize() { return gamerId; }
		public static SessionClient Deserialize(string s) { return new SessionClient(s); }

		public void Ping(Action success, Action<int, string> error) { success(); }

		public void DatastorePut<T>(string table, string key, T data, DatastorePermission permission, Action success, Action<int, string> error) {
			Client.store[table + "/" + key + "/" + gamerId] = new Record { table = table, owner = gamerId, json = Json.Serialize(data), permission = permission, updatedAt = Client.Now() };
			success();
		}

		/// <summary>
		/// owner is "me" or a gamer id; another gamer's data is read only where it is public.
		/// </summary>
		public void DatastoreGet(string table, string key, string owner, Action<DatastoreObject> success, Action<int, string> error) {
			Record r;
			if (Client.store.TryGetValue(table + "/" + key + "/" + (owner == "me" ? gamerId : owner), out r) && Readable(r)) {
				success(r.ToObject());
			}
			else {
				error(404, "Not found");
			}
		}

		/// <summary>
		/// query is "value.data.FIELD: VALUE"; the game sorts only by "value.metadata.updated_at:desc",
		/// newest first.
		/// </summary>
		public void DatastoreQuery(string table, string query, string sort, int limit, Action<DatastoreSearchResultList> success, Action<int, string> error) {
			int colon = query.IndexOf(':');
			string field = query.Substring(0, colon).Trim().Replace("value.data.", "");
			string value = query.Substring(colon + 1).Trim();
			var found = Client.store.Values.Where(r => r.table == table && Readable(r))
				.Select(r => new { r.updatedAt, o = r.ToObject() })
				.Where(x => x.o.Data.TryGetValue(field, out var v) && Convert.ToString(v) == value);
			var list = new DatastoreSearchResultList();
			list.Results.AddRange(found.OrderByDescending(x => x.updatedAt).Take(limit).Select(x => x.o));
			success(list);
		}

		bool Readable(Record r) { return r.owner == gamerId || r.permission == DatastorePermission.PublicReadOwnerWrite; }
	}

	public static class Client {
		public static string ApiKey;
		internal static readonly Dictionary<string, Record> store = new Dictionary<string, Record>();
		static readonly Dictionary<string, string> anonymousGamers = new Dictionary<string, string>();
		static readonly Dictionary<string, string> facebookGamers = new Dictionary<string, string>();
		static long lastWrite;

		internal static long Now() { return lastWrite = Math.Max(DateTime.UtcNow.Ticks, lastWrite + 1); }

		/// <summary>
		/// Forgets every gamer, link and stored value.
		/// </summary>
		public static void Reset() {
			store.Clear();
			anonymousGamers.Clear();
			facebookGamers.Clear();
		}

		/// <summary>
		/// The in-process server is always reachable, so error is never called.
		/// </summary>
		public static void Ping(Action<int, string> error) { }

		/// <summary>
		/// The same id gets the same gamer.
		/// </summary>
		public static void LoginAnonymous(string id, Action<SessionClient> success, Action<int, string> error) {
			if (!anonymousGamers.ContainsKey(id)) anonymousGamers[id] = NewGamer();
			success(new SessionClient(anonymousGamers[id]));
		}

		public static void checkFacebook(SessionClient session, string accessToken, Action<bool, bool> success, Action<int, string> error) {
			string user = FacebookSignIn.UserForToken(accessToken);
			if (user == null) {
				error(401, "Invalid access token");
				return;
			}
			success(facebookGamers.ContainsKey(user), facebookGamers.TryGetValue(user, out var gamer) && gamer == session.gamerId);
		}

		public static void linkFacebook(SessionClient session, string accessToken, Action success, Action<int, string> error) {
			string user = FacebookSignIn.UserForToken(accessToken);
			if (user == null) {
				error(401, "Invalid access token");
				return;
			}
			facebookGamers[user] = session.gamerId;
			success();
		}

		/// <summary>
		/// Logs in the gamer the account is linked to; an account linked to nobody gets a new gamer.
		/// </summary>
		public static void LoginOAuthFacebook(string accessToken, Action<SessionClient> success, Action<int, string> error) {
			string user = FacebookSignIn.UserForToken(accessToken);
			if (user == null) {
				error(401, "Invalid access token");
				return;
			}
			if (!facebookGamers.ContainsKey(user)) facebookGamers[user] = NewGamer();
			success(new SessionClient(facebookGamers[user]));
		}

		public static void unlinkFacebook(SessionClient session, string facebookUserId, Action success, Action<int, string> error) {
			if (!(facebookGamers.TryGetValue(facebookUserId, out var gamer) && gamer == session.gamerId)) {
				error(404, "Facebook account not linked to this gamer");
				return;
			}
			facebookGamers.Remove(facebookUserId);
			success();
		}

		static string NewGamer() { return Guid.NewGuid().ToString("N"); }
	}
}
