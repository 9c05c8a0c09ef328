using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WelneLia.Core.UI;

namespace WelneLia.Core.School;

/// <summary>The unit system shown for lesson measurements.</summary>
public enum UnitSystem
{
    Imperial,
    Metric,
}

/// <summary>The default, and the two explicit choices.</summary>
public enum UnitsSetting
{
    Automatic,
    Metric,
    Imperial,
}

/// <summary>
/// Picks metric or imperial for lesson measurements, and localizes the
/// <c>{{imperial||metric}}</c> markup that lesson text carries.
/// </summary>
/// <remarks>
/// Lesson text keeps both systems in one string —
/// "{{7 to 12.5 gallons||30 to 47 liters}}" — and the game renders whichever
/// is in effect. <see cref="Forced"/> is static, so set it only around the
/// work that needs it (or leave it null to use the player's setting).
/// </remarks>
public static class Units
{
    /// <summary>
    /// The lazy groups pair each opening braces with the nearest closing braces, so several
    /// alternates in one string are each replaced separately. Singleline lets a pair span several
    /// lines.
    /// </summary>
    static readonly Regex Alternates = new(@"\{\{(.*?)\|\|(.*?)\}\}",
        RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>Countries that measure people, distance, weight and liquids in 
    /// non-metric units: US, Puerto Rico, Guam, the US Virgin Islands, American
    /// Samoa and the Northern Mariana Islands.</summary>
    static readonly string[] ImperialCountries =
        { "US", "PR", "GU", "VI", "AS", "MP" };

    /// <summary>
    /// Overrides the player's setting while set.
    /// </summary>
    public static UnitSystem? Forced { get; set; }

    /// <summary>
    /// Raised through <see cref="RaiseChanged"/> when the unit system in
    /// effect may have changed.
    /// </summary>
    public static event System.Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// Which system a setting resolves to. An explicit setting wins; otherwise
    /// the first non-blank of the country code and the device region decides.
    /// With neither present we default to imperial.
    /// </summary>
    public static UnitSystem Resolve(UnitsSetting setting, string? countryCode, string? deviceRegion)
    {
        if (setting == UnitsSetting.Metric) return UnitSystem.Metric;
        if (setting == UnitsSetting.Imperial) return UnitSystem.Imperial;
        // The player's country code is checked before the device region, and a blank value is
        // skipped rather than treated as metric.
        foreach (string? region in new[] { countryCode, deviceRegion })
        {
            if (string.IsNullOrWhiteSpace(region)) continue;
            // Codes are trimmed and upper-cased, so " us " counts as imperial. Any other non-blank
            // code is metric.
            return Array.IndexOf(ImperialCountries, region.Trim().ToUpperInvariant()) < 0
                ? UnitSystem.Metric
                : UnitSystem.Imperial;
        }
        return UnitSystem.Imperial;
    }

    /// <summary>The system in effect right now.</summary>
    public static UnitSystem Current
    {
        get
        {
            // A forced system bypasses both the saved preference and the device region.
            if (Forced is { } forced) return forced;
            // Read the preference per lookup rather than caching it: it changes
            // the instant Settings or the save picks it, and caching would just
            // be a second place for that write to miss.
            var prefs = UiPreferences.Load(null);
            string? device = null;
            try { device = RegionInfo.CurrentRegion.TwoLetterISORegionName; }
            catch (System.Exception) { /* no CLDR data: fall through to default */ }
            // "001" is the world region, not a country, so it is treated as absent and falls
            // through to the next source or the imperial default.
            return Resolve(prefs.Units, prefs.CountryCode, device == "001" ? null : device);
        }
    }

    /// <summary>The Automatic/Metric/Imperial label, centralized so the home
    /// menu, Settings and warnings cannot drift apart.</summary>
    public static string SettingName(UnitsSetting setting) => setting switch
    {
        UnitsSetting.Metric => "Metric",
        UnitsSetting.Imperial => "Imperial",
        _ => "Automatic",
    };

    /// <summary>Replaces every <c>{{imperial||metric}}</c>.</summary>
    public static string Localize(string text, UnitSystem system)
    {
        // This is a quick exit so the regex runs only when the markup marker is present. Text
        // without it is returned unchanged.
        if (!text.Contains("{{", System.StringComparison.Ordinal)) return text;
        return Alternates.Replace(text, m => system == UnitSystem.Imperial
            ? m.Groups[1].Value
            : m.Groups[2].Value);
    }
}
