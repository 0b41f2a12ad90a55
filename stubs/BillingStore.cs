// Stand-in for the app store's billing: it holds the catalog of product ids and price texts (filled
// by the host, as a store's console would) and answers every purchase unpaid. Only a test's own
// call to PayNextPurchaseForTest makes one purchase succeed.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class BillingStore {

	public static readonly Dictionary<string, string> Catalog = new Dictionary<string, string>();
	static bool payNext;

	public static void FetchProducts(Action<Dictionary<string, string>> callback) {
		callback(new Dictionary<string, string>(Catalog));
	}

	public static void Purchase(string productId, Action<bool> callback) {
		bool paid = payNext;
		payNext = false;
		Debug.Log("Billing: purchase of " + productId + (paid ? " paid" : " not paid"));
		callback(paid);
	}

	public static void PayNextPurchaseForTest() { payNext = true; }
}
