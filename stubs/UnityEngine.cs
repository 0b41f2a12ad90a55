// Stand-in for the Unity engine (namespaces UnityEngine, UnityEngine.SceneManagement and
// UnityEngine.UI): only the members the game's scripts call, plus what a host needs to run them
// (Engine: build objects, run frames, quit; SceneManager: scene builders by name). It renders
// nothing and plays nothing.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine {

	/// <summary>
	/// A destroyed object compares equal to null, as in Unity.
	/// </summary>
	public class Object {
		public string name;
		internal bool destroyed;

		static bool IsNull(Object o) { return (object)o == null || o.destroyed; }
		public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object o) { return o is Object other ? this == other : o == null && destroyed; }
		public override int GetHashCode() { return base.GetHashCode(); }

		public static void Destroy(GameObject obj) { obj.DestroyNow(); }
		public static void DontDestroyOnLoad(GameObject target) { target.persistent = true; }
	}

	public class GameObject : Object {
		internal readonly List<Component> components = new List<Component>();
		internal bool persistent;
		bool active = true;

		public Transform transform { get; }
		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		public GameObject(string name, Transform parent = null) {
			this.name = name;
			transform = AddComponent<RectTransform>();
			transform.parent = parent;
			Engine.objects.Add(this);
		}

		/// <summary>
		/// Outside a scene build, a behaviour added to an active object is woken at once.
		/// </summary>
		public T AddComponent<T>() where T : Component, new() {
			var c = new T();
			c.gameObject = this;
			components.Add(c);
			if (!Engine.building && c is MonoBehaviour mb && activeInHierarchy) Engine.Wake(mb);
			return c;
		}

		public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }

		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class {
			return Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
		}

		public static GameObject Find(string name) { return Engine.objects.FirstOrDefault(g => g.activeInHierarchy && g.name == name); }

		/// <summary>
		/// Objects that become active in the hierarchy get Awake (the first time) and OnEnable;
		/// objects that become inactive get OnDisable and lose their coroutines.
		/// </summary>
		public void SetActive(bool value) {
			if (active == value) return;
			var before = Subtree().Where(g => g.activeInHierarchy).ToList();
			active = value;
			if (Engine.building) return;
			var changed = value ? Subtree().Where(g => g.activeInHierarchy).ToList() : before;
			foreach (var mb in changed.SelectMany(g => g.Behaviours())) {
				if (value) Engine.Wake(mb); else Engine.Disable(mb);
			}
		}

		internal IEnumerable<GameObject> Subtree() {
			yield return this;
			foreach (var child in transform.children.ToArray())
				foreach (var g in child.gameObject.Subtree()) yield return g;
		}

		internal MonoBehaviour[] Behaviours() { return components.OfType<MonoBehaviour>().ToArray(); }

		internal void DestroyNow() {
			if (destroyed) return;
			foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
			bool wasActive = activeInHierarchy;
			foreach (var mb in Behaviours()) {
				if (!mb.awoken) continue;
				if (wasActive) Engine.Disable(mb);
				Engine.Send(mb, "OnDestroy");
			}
			destroyed = true;
			foreach (var c in components) c.destroyed = true;
			transform.parent = null;
			Engine.objects.Remove(this);
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
	}

	public class Transform : Component {
		internal readonly List<Transform> children = new List<Transform>();
		Transform _parent;
		public Vector3 localPosition;
		public Vector3 localScale = new Vector3(1, 1, 1);

		public Transform parent {
			get { return _parent; }
			set {
				if (_parent != null) _parent.children.Remove(this);
				_parent = value;
				if (value != null) value.children.Add(this);
			}
		}
	}

	public class RectTransform : Transform {
		public Vector2 sizeDelta;
	}

	public class MonoBehaviour : Component {
		internal bool awoken, started;

		public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
		public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
	}

	public class Coroutine {
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal bool stopped;
		internal int frame;
		internal double resumeAt;
	}

	public class WaitForSeconds {
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public class WaitForEndOfFrame { }
	public class WaitForFixedUpdate { }

	/// <summary>
	/// The host's side of the engine. Each frame: Start for behaviours woken since the last frame,
	/// Update, then coroutines that are due, then a level asked for with Application.LoadLevel.
	/// </summary>
	public static class Engine {
		internal static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static bool building;
		internal static string pendingLevel;
		static int frame;
		static double time;

		public static IEnumerable<GameObject> Objects { get { return objects.ToArray(); } }

		/// <summary>
		/// Runs a scene builder: objects it makes get their fields set before any Awake runs.
		/// </summary>
		public static void Build(Action build) {
			int first = objects.Count;
			building = true;
			try { build(); } finally { building = false; }
			foreach (var go in objects.Skip(first).ToArray())
				if (go.activeInHierarchy)
					foreach (var mb in go.Behaviours()) Wake(mb);
		}

		public static void Frame(float deltaTime) {
			frame++;
			time += deltaTime;
			foreach (var mb in Live()) {
				if (mb.started || !mb.awoken || !Alive(mb)) continue;
				mb.started = true;
				var routine = Send(mb, "Start") as IEnumerator;
				if (routine != null) mb.StartCoroutine(routine);
			}
			foreach (var mb in Live()) if (mb.started && Alive(mb)) Send(mb, "Update");
			foreach (var c in coroutines.ToArray()) {
				if (!c.stopped && !c.owner.destroyed && c.frame < frame && time >= c.resumeAt) Step(c);
			}
			coroutines.RemoveAll(c => c.stopped || c.owner.destroyed);
			if (pendingLevel != null) {
				string level = pendingLevel;
				pendingLevel = null;
				foreach (var go in objects.ToArray()) if (go.transform.parent == null && !go.persistent) go.DestroyNow();
				SceneManager.Build(level);
			}
		}

		/// <summary>
		/// OnApplicationQuit to every behaviour, then PlayerPrefs are written to disk.
		/// </summary>
		public static void Quit() {
			foreach (var mb in Live()) if (mb.awoken) Send(mb, "OnApplicationQuit");
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Destroys every object, newest first, and starts again from frame 0.
		/// </summary>
		public static void Reset() {
			foreach (var go in objects.AsEnumerable().Reverse().ToArray()) if (go.transform.parent == null) go.DestroyNow();
			coroutines.Clear();
			pendingLevel = null;
			frame = 0;
			time = 0;
			Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		}

		static MonoBehaviour[] Live() { return objects.ToArray().SelectMany(g => g.Behaviours()).ToArray(); }
		static bool Alive(MonoBehaviour mb) { return !mb.destroyed && mb.gameObject.activeInHierarchy; }

		internal static void Wake(MonoBehaviour mb) {
			if (mb.destroyed) return;
			if (!mb.awoken) {
				mb.awoken = true;
				Send(mb, "Awake");
			}
			if (!mb.destroyed) Send(mb, "OnEnable");
		}

		internal static void Disable(MonoBehaviour mb) {
			if (!mb.awoken) return;
			Send(mb, "OnDisable");
			foreach (var c in coroutines) if (c.owner == mb) c.stopped = true;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
			var c = new Coroutine { owner = owner, routine = routine };
			coroutines.Add(c);
			Step(c);
			return c;
		}

		/// <summary>
		/// Runs a coroutine to its next yield. WaitForSeconds resumes after that much game time;
		/// anything else it yields resumes on a later frame.
		/// </summary>
		static void Step(Coroutine c) {
			try {
				if (!c.routine.MoveNext()) {
					c.stopped = true;
					return;
				}
			}
			catch (Exception e) {
				Debug.LogError(e);
				c.stopped = true;
				return;
			}
			c.frame = frame;
			var wait = c.routine.Current as WaitForSeconds;
			c.resumeAt = wait != null ? time + wait.seconds - 1e-6 : 0;
		}

		/// <summary>
		/// Messages are found by name, private ones too. An exception is logged, as Unity does.
		/// </summary>
		internal static object Send(MonoBehaviour mb, string message) {
			var method = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method == null) return null;
			try {
				return method.Invoke(mb, null);
			}
			catch (TargetInvocationException e) {
				Debug.LogError(e.InnerException);
				return null;
			}
		}
	}

	public struct Vector2 {
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
	}

	public struct Color {
		public float r, g, b, a;
		public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1; }
	}

	public struct Rect {
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public static class Mathf {
		public const float PI = (float)Math.PI;
		public static int Max(int a, int b) { return Math.Max(a, b); }
		public static float Sin(float f) { return (float)Math.Sin(f); }
	}

	public static class Random {
		static System.Random random = new System.Random();
		public static int seed { set { random = new System.Random(value); } }
		/// <summary>
		/// max is exclusive.
		/// </summary>
		public static int Range(int min, int max) { return random.Next(min, max); }
	}

	public static class Debug {
		public static void Log(object message) { Console.WriteLine("log: " + message); }
		public static void LogWarning(object message) { Console.WriteLine("warning: " + message); }
		public static void LogError(object message) { Console.WriteLine("error: " + message); }
		public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
		public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
	}

	/// <summary>
	/// Kept in PlayerPrefs.json under persistentDataPath, read when first used from that folder and
	/// written by Save (the host saves when it quits).
	/// </summary>
	public static class PlayerPrefs {
		static Dictionary<string, object> prefs;
		static string loadedFrom;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

		static Dictionary<string, object> Prefs {
			get {
				if (prefs == null || loadedFrom != FilePath) {
					loadedFrom = FilePath;
					prefs = new Dictionary<string, object>();
					if (File.Exists(loadedFrom)) {
						foreach (var p in JsonDocument.Parse(File.ReadAllText(loadedFrom)).RootElement.EnumerateObject())
							prefs[p.Name] = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32() : p.Value.GetString();
					}
				}
				return prefs;
			}
		}

		public static string GetString(string key, string defaultValue = "") { return Prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
		public static void SetString(string key, string value) { Prefs[key] = value; }
		public static int GetInt(string key, int defaultValue = 0) { return Prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
		public static void SetInt(string key, int value) { Prefs[key] = value; }

		public static void Save() {
			File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs));
		}
	}

	public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }

	public static class Application {
		static string dataPath = ".";
		/// <summary>
		/// A setting of the host; the folder is made when it is set, as a device always has it.
		/// </summary>
		public static string persistentDataPath {
			get { return dataPath; }
			set { dataPath = value; Directory.CreateDirectory(value); }
		}
		/// <summary>
		/// A setting of the host: reachable unless it says otherwise.
		/// </summary>
		public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

		/// <summary>
		/// Takes effect at the end of the current frame.
		/// </summary>
		public static void LoadLevel(string name) { Engine.pendingLevel = name; }
		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }
	}

	public enum AndroidActivityIndicatorStyle { Large }

	public static class Handheld {
		static AndroidActivityIndicatorStyle indicatorStyle;
		public static void SetActivityIndicatorStyle(AndroidActivityIndicatorStyle style) { indicatorStyle = style; }
		public static void StartActivityIndicator() { Debug.Log("Activity indicator on (" + indicatorStyle + ")"); }
		public static void StopActivityIndicator() { Debug.Log("Activity indicator off"); }
	}

	/// <summary>
	/// Loads when made: file:// URLs from disk, others over HTTP. error is empty on success.
	/// </summary>
	public class WWW {
		static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		readonly byte[] bytes = new byte[0];

		public string error { get; }
		public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }

		/// <summary>
		/// An HTTP error status sets error and keeps the response body as the text.
		/// </summary>
		public WWW(string url) {
			try {
				if (url.StartsWith("file://")) bytes = File.ReadAllBytes(new Uri(url).LocalPath);
				else {
					var response = http.GetAsync(url).GetAwaiter().GetResult();
					bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
					if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e) {
				error = e.Message;
			}
		}

		public void LoadImageIntoTexture(Texture2D texture) { texture.LoadImage(bytes); }

		/// <summary>
		/// A space becomes '+'.
		/// </summary>
		public static string EscapeURL(string s) { return System.Net.WebUtility.UrlEncode(s); }
	}

	public enum TextureFormat { RGB24 }

	/// <summary>
	/// Holds the PNG it was loaded from; its size comes from the PNG's header.
	/// </summary>
	public class Texture2D : Object {
		byte[] png;
		public int width { get; private set; }
		public int height { get; private set; }
		public TextureFormat format { get; }

		public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
			this.width = width;
			this.height = height;
			this.format = format;
		}

		public bool LoadImage(byte[] data) {
			if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
			png = data;
			width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
			height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
			return true;
		}

		public void Apply() { }
		public byte[] EncodeToPNG() { return png; }
	}

	public class Sprite : Object {
		public Texture2D texture;
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
	}

	public class TextAsset : Object {
		public string text { get; }
		public TextAsset(string text) { this.text = text; }
	}

	public class AudioClip : Object {
		public AudioClip(string name) { this.name = name; }
	}

	/// <summary>
	/// Writes what it plays to the log.
	/// </summary>
	public class AudioSource : Component {
		public AudioClip clip;
		public bool loop;
		public bool isPlaying { get; private set; }

		public void Play() {
			isPlaying = true;
			Debug.Log("Audio: " + (clip == null ? "nothing" : clip.name) + (loop ? " (loop)" : ""));
		}

		public void PlayOneShot(AudioClip clip) { Debug.Log("Audio: " + (clip == null ? "nothing" : clip.name)); }
	}

	public delegate void UnityAction();

	public class UnityEvent {
		readonly List<UnityAction> listeners = new List<UnityAction>();
		public void AddListener(UnityAction call) { listeners.Add(call); }
		public void RemoveListener(UnityAction call) { listeners.Remove(call); }

		/// <summary>
		/// As Unity's event system does with a click handler: a listener that throws is logged and
		/// the listeners after it don't run.
		/// </summary>
		public void Invoke() {
			try {
				foreach (var call in listeners.ToArray()) call();
			}
			catch (Exception e) { Debug.LogError(e); }
		}
	}
}

namespace UnityEngine.SceneManagement {

	public static class SceneManager {
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();

		public static void Register(string name, Action build) { scenes[name] = build; }
		public static void Build(string name) { Engine.Build(scenes[name]); }
	}
}

namespace UnityEngine.UI {

	public class Text : Component {
		public string text = string.Empty;
	}

	public class Image : Component {
		public Color color = new Color(1, 1, 1);
		public Sprite overrideSprite;
	}

	public class Button : Component {
		public bool interactable = true;
		public UnityEvent onClick = new UnityEvent();
	}
}
