/*
 * Polls reachability once a second for the object's lifetime. It shows noNetworkPopup when the
 * device has no network, unless the static Disable flag is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class NetworkMonitor : MonoBehaviour {

    public static NetworkMonitor instance;

    public OkayPopup noNetworkPopup;

    void Awake() {
        instance = this;
    }

    public static bool NetworkAvailable() {
        return Application.internetReachability != NetworkReachability.NotReachable;
    }

    static bool _disable;
    public static bool Disable {
        get { return _disable; }
        set { _disable = value; }
    }

    IEnumerator CheckNetworkTask() {
        // The popup's close callback clears this flag, so only one popup is open at a time until
        // the user dismisses it.
        bool showingPopup = false;

        while(true) {
            if (!NetworkAvailable() && !showingPopup && !_disable) {
                if(noNetworkPopup != null) {
                    showingPopup = true;
                    noNetworkPopup.Show(delegate { showingPopup = false; });
                }                
            }

            yield return new WaitForSeconds(1);
        }
    }
    
    void Start () {
        _disable = false;
	    StartCoroutine(CheckNetworkTask());
	}

    void OnDestroy() {
        instance = null;
    }
}
