/*
 * Every half second, reads the time until the next life and the life count from user data, then
 * shows that many hearts. The timer label shows "FULL" when no time string is returned.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;

public class LivesCounter : MonoBehaviour {

	public GameObject[] heartObjects;
	public Text timerText;

	IEnumerator UpdateLives() {
		while (true) {
			BackendController.UserData d = BackendController.instance.myUserData;
			string t = d.GetAndUpdateTimeUntilNextLife();
			int lives = d.GetOrUpdateLives(0, false); //keep refreshing lives if nothing was bought so the lives grow after a while
			for (int i = 0; i < heartObjects.Length; i++) {
				// A heart is toggled only when its state changes.
				if (i >= lives && heartObjects[i].activeSelf) {
					heartObjects[i].SetActive(false);
				}
				else if (i < lives && !heartObjects[i].activeSelf) {
					heartObjects[i].SetActive(true);
				}
			}
			if (string.IsNullOrEmpty(t)) {
				t = "FULL";
			}
			timerText.text = t;
			yield return new WaitForSeconds(0.5f);
		}
	}

	void Start () {
		StartCoroutine(UpdateLives());
	}
	
	void OnDestroy () {
	
	}

	void Update() {
	}
}
