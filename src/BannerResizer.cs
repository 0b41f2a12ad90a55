/*
 * Shrinks a UI container to leave room for a banner while ads are enabled, and restores its
 * recorded full size otherwise. Start records the original size and position before the first
 * UpdateSize call. UpdateSize runs again each time AdsController raises OnAdsDisabledEvent.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


public class BannerResizer : MonoBehaviour {

    public static BannerResizer instance;

    // 139
    public RectTransform container;

	void Awake () {
	    instance = this;
    }

    /// <summary>
    /// These fields are static, so every instance shares the values last recorded in Start.
    /// </summary>
    static Vector2 fullSize;
    static Vector3 fullPos;

    public void UpdateSize() {
        if (AdsController.instance.AdsEnabled()) {
            float bannerHeight = 139;
            // For example, a full height of 1000 becomes 861, and y moves from 0 to 69.5, half the
            // banner height.
            container.sizeDelta = new Vector2(fullSize.x, fullSize.y - bannerHeight);
            container.transform.localPosition = new Vector3(fullPos.x, fullPos.y + bannerHeight / 2f, fullPos.z);
        }
        else {
            container.sizeDelta = new Vector2(fullSize.x, fullSize.y);
            container.transform.localPosition = new Vector3(fullPos.x, fullPos.y, fullPos.z);
        }
    }

    void Start () {
        fullSize = container.sizeDelta;
        fullPos = container.transform.localPosition;

        AdsController.instance.OnAdsDisabledEvent += UpdateSize;
        UpdateSize();
    }

    void OnDestroy() {
        AdsController.instance.OnAdsDisabledEvent -= UpdateSize;
        instance = null;
    }

    // Update is called once per frame
    void Update () {
	
	}
}
