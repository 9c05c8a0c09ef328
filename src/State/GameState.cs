using System;
using System.IO;
using System.Text.Json;
using WelneLia.Core.Time;
using WelneLia.Core.Net;

namespace WelneLia.Core.State;

/// <summary>Single global game state: one clock and one persisted <see cref="SaveModel"/>.</summary>
public class GameState
{
    public static GameState Instance { get; } = new GameState();

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

    public GameClock Clock { get; private set; }
    public SaveModel Save { get; private set; } = new SaveModel();

    /// <summary>
    /// Save is initialized before the constructor body runs, so the clock always starts bound to a
    /// fresh game.
    /// </summary>
    private GameState() { Clock = new GameClock(Save); }

    /// <summary>Returns the directory where save files are stored, creating it if needed.</summary>
    public static string GetSaveDirectory()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelneLia");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Returns the legacy save path from older builds.</summary>
    public static string GetLegacySaveFilePath()
        => Path.Combine(GetSaveDirectory(), "save.json");

    /// <summary>Returns the per-user local save path, or the legacy path when no user is signed in.</summary>
    public static string GetSaveFilePath()
    {
        string userId = TelnelinSession.Instance.UserId;
        // With no signed-in user the shared legacy path is used, so anonymous play and old saves
        // land in the same file.
        return string.IsNullOrEmpty(userId)
            ? GetLegacySaveFilePath()
            : Path.Combine(GetSaveDirectory(), $"save_{userId}.json");
    }

    /// <summary>Serializes the save state to indented JSON.</summary>
    public string SerializeSave()
        => JsonSerializer.Serialize(Save, JsonOptions);

    /// <summary>Persists the current save to disk.</summary>
    public void SaveToDisk()
    {
        // The path is resolved per call, so a sign-in or sign-out between saves switches which
        // file gets written.
        File.WriteAllText(GetSaveFilePath(), SerializeSave());
        Console.WriteLine($"LASSYNC saved {GetSaveFilePath()} place={Save.LastPlace}");
        SaveService.MarkDirty();
    }

    /// <summary>Loads save data from disk. Returns false if no save exists or the file is corrupt.</summary>
    public bool LoadFromDisk()
    {
        string path = GetSaveFilePath();
        // A missing file returns false without touching Save, so the caller decides whether to
        // start a new game.
        if (!File.Exists(path)) return false;

        string json = File.ReadAllText(path);
        return LoadFromJson(json);
    }

    /// <summary>Loads save data from a JSON string. Returns false on parse errors.</summary>
    public bool LoadFromJson(string json)
    {
        SaveModel? loaded;
        try
        {
            loaded = JsonSerializer.Deserialize<SaveModel>(json);
        }
        catch (JsonException)
        {
            return false;
        }
        // A save written by a newer build is rejected rather than migrated, so an older build
        // never loads or later overwrites data it does not understand.
        if (loaded is null || SaveMigrator.IsFromNewerBuild(loaded)) return false;
        SaveMigrator.Migrate(loaded);
        Save = loaded;
        // The clock is rebuilt after Save is replaced because it was constructed against the
        // previous SaveModel instance.
        Clock = new GameClock(Save);
        return true;
    }

    /// <summary>Resets state to a fresh new game.</summary>
    public void ResetToNewGame()
    {
        Save = new SaveModel();
        Clock = new GameClock(Save);
    }
}
