/*
 * Static game configuration: content host, starting coins and lives, life refill time, lives per
 * video ad, rewarded ad limits per kind, and two ten-entry arrays.
 */
using System.Collections.Generic;


public class Settings {

    public static string contentHost = "http://animal-content.example/animals/";

    public static long startCoins = 150;
    public static long startLives = 5;
    public static long lifeRefillTime =  18000000000;

    public static int livesPerVideoAd = 1;

    /// <summary>
    /// Each value is a product, for example 3600 for coins and 14400 for endless.
    /// </summary>
    public static Dictionary<string, int> rewardedAdLimits = new Dictionary<string, int> {
        { "coins", 60 * 60 },
        { "lives", 60 * 60 },
        { "answer", 60 * 60 },
        { "zoom", 60 * 30 },
        { "endless", 60 * 60 * 4 },
    };

    public static long[] firstQuestions = { 196, 291, 61, 1, 71, 322, 231, 181, 266, 406 };
    public static string[] firstAreas = { "Comb", "Stripes", "Eye", "Fingers", "Horn", "Nose", "Snout", "Nose/whiskers", "Tail feathers", "Spots" };
}
