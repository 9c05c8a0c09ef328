namespace WelneLia.Core.School;

/// <summary>Which app a promo is for. Picks the download URL.</summary>
public enum PromoApp { TelnelinApp, MathsGame }

/// <summary>
/// One promotional interstitial the player can meet while browsing the app:
/// a short pitch with a button out to the offer.
/// </summary>
public sealed record Promo(string Id, PromoApp App, string Body, string Button)
{
    /// <summary>
    /// Every app other than MathsGame uses the main download URL.
    /// </summary>
    public string Url => App == PromoApp.MathsGame
        ? "https://studio.example/maths-game-download"
        : "https://studio.example/download";
}
