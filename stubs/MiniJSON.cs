// Stand-in for Facebook.MiniJSON, the Facebook SDK's JSON helper, handing on to System.Text.Json:
// objects come back as Dictionary<string, object>, arrays as List<object>, whole numbers as long
// and other numbers as double.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Facebook.MiniJSON {

	public static class Json {

		public static string Serialize(object obj) { return JsonSerializer.Serialize(obj); }

		/// <summary>
		/// Returns null for text that is not JSON.
		/// </summary>
		public static object Deserialize(string json) {
			try {
				using (var document = JsonDocument.Parse(json)) return Convert(document.RootElement);
			}
			catch (JsonException) {
				return null;
			}
		}

		static object Convert(JsonElement e) {
			switch (e.ValueKind) {
				case JsonValueKind.Object: return e.EnumerateObject().ToDictionary(p => p.Name, p => Convert(p.Value));
				case JsonValueKind.Array: return e.EnumerateArray().Select(Convert).ToList();
				case JsonValueKind.String: return e.GetString();
				case JsonValueKind.Number: return e.TryGetInt64(out long l) ? l : (object)e.GetDouble();
				case JsonValueKind.True: return true;
				case JsonValueKind.False: return false;
				default: return null;
			}
		}
	}
}
