using System;
using System.IO;
using System.Text.Json;
using WelneLia.Core.School;

namespace WelneLia.Core.UI
{
    /// <summary>
    /// UI preferences persisted per device (AppData — not part of any
    /// save).
    /// </summary>
    public sealed class UiPreferences
    {
        public bool ColorBlindMode { get; set; }
        public string CountryCode { get; set; }
        public string RegionCode { get; set; }
        public UnitsSetting Units { get; set; }

        /// <summary>
        /// Per-user local app data, so each device keeps its own prefs and they never travel with a
        /// save.
        /// </summary>
        public static string DefaultPath() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelneLia", "ui_prefs.json");

        public static UiPreferences Load(string path = null)
        {
            try
            {
                // Resolved inside the try so a failure building the default path also falls back
                // to defaults.
                path ??= DefaultPath();
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(path)) ?? new UiPreferences();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                // unreadable prefs fall back to defaults
            }
            // Reached for a missing file and for any caught read or parse failure; other exception
            // types still propagate.
            return new UiPreferences();
        }

        public void Save(string path = null)
        {
            try
            {
                path ??= DefaultPath();
                // Creates the WelneLia folder on first save; a no-op when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Overwrites the whole file with every public property, so a field added later is
                // written on the next save.
                File.WriteAllText(path, JsonSerializer.Serialize(this));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // prefs are best-effort
            }
        }

        /// <summary>Apply prefs to the live theme.</summary>
        public static void ApplyToTheme() => Theme.ColorBlindMode = Load().ColorBlindMode;
    }
}
