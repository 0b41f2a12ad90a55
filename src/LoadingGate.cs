/*
 * Static Show and Hide drive the scene's loading overlay and the handheld activity indicator, and
 * they do nothing while no instance exists. The static showing flag lets Start open a new gate
 * already visible if it was left showing.
 */
using UnityEngine;

using UnityEngine.UI;

public class LoadingGate : MonoBehaviour {

	public static LoadingGate instance;

	public Text text;

	static bool showing = false;

	void Awake() {
		instance = this;
	}

	public static void Show(string t = null) {
		if (instance == null) {
			return;
		}
		// The label appears only for non-empty text.
		if (!string.IsNullOrEmpty(t)) {
			instance.text.gameObject.SetActive(true);
			instance.text.text = t;
		}
		else {
			instance.text.gameObject.SetActive(false);
		}
		Handheld.SetActivityIndicatorStyle(AndroidActivityIndicatorStyle.Large);
		Handheld.StartActivityIndicator();
		instance.gameObject.SetActive(true);
		showing = true;
	}

	public static void Hide() {
		if (instance == null) {
			return;
		}
		Handheld.StopActivityIndicator();
		instance.gameObject.SetActive(false);
		showing = false;
	}

	void Start () {
		gameObject.SetActive(showing);
	}
	
	void OnDestroy () {
		instance = null;
	}

	void Update() {
	}
}
