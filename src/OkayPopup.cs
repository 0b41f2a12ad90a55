/*
 * Shows a one-button dialog; pressing OK runs the callback passed to Show, while the popup is
 * still active, and then deactivates it.
 */
using UnityEngine;
using UnityEngine.UI;

public class OkayPopup : MonoBehaviour {
	public Button okButton;
	private System.Action callback;


	public void Show(System.Action callback = null) {
		this.gameObject.SetActive(true);
		this.callback = callback;
	}

	void OnOkButton() {
		if (callback != null) {
			callback();
		}
		this.gameObject.SetActive(false);
	}

	void Start () {
		okButton.onClick.AddListener(OnOkButton);
	}
	void OnDestroy () {
		okButton.onClick.RemoveListener(OnOkButton);
	}
	void Update () {
	
	}
}
