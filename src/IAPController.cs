using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// In-app purchases through the app store's billing.
/// </summary>
public class IAPController : MonoBehaviour {

	public static IAPController instance;

	private Dictionary<string, string> prices = new Dictionary<string, string>();

	void Awake() {
		instance = this;
		DontDestroyOnLoad(gameObject);
	}

	void Start() {
		BillingStore.FetchProducts((Dictionary<string, string> catalog) => {
			prices = catalog;
		});
	}

	/// <summary>
	/// Empty until the store has answered.
	/// </summary>
	public static string GetDisplayPriceFor(string productId) {
		string price;
		if (instance == null || !instance.prices.TryGetValue(productId, out price)) {
			return string.Empty;
		}
		return price;
	}

	public void Purchase(string productId, System.Action<bool> callback) {
		BillingStore.Purchase(productId, callback);
	}
}
