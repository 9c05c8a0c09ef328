using System.Text.Json;
using WelneLia.Core.State;

namespace WelneLia.Core.Net;

/// <summary>
/// Keeps the player's save consistent between this device and the cloud, and
/// across devices. Slot 1 is currently the only slot.
///
/// Conflict policy is last-writer-wins on <c>updated_at</c>, decided once at
/// startup. After that we assume we are the authority: every minute, if
/// anything changed, we push. That keeps two devices from ping-ponging when
/// both are running, while still carrying progress between them.
/// </summary>
public static class SaveService
{
    private const int Slot = 1;

    /// <summary>Push roughly once a minute, and only when something changed.</summary>
    private static readonly TimeSpan PushInterval = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Starts at MaxValue so the first dirty tick pushes at once instead of waiting a full
    /// interval.
    /// </summary>
    private static double _sinceLastPush = double.MaxValue;
    private static bool _dirty;
    private static Task? _pushing;

    /// <summary>Why the most recent load gave up.</summary>
    public static string LastError { get; private set; } = "";

    /// <summary>Marks the in-memory save as needing to reach the cloud. Cheap; call freely.</summary>
    public static void MarkDirty() => _dirty = true;

    // ------------------------------------------------------------------
    // Startup
    // ------------------------------------------------------------------

    public static async Task<SaveSource> LoadBestAsync()
    {
        string localPath = GameState.GetSaveFilePath();
        // Must run before the existence check below so a migrated legacy save counts as local.
        AdoptLegacySave(localPath);

        bool hasLocal = File.Exists(localPath);
        // The file's write time is compared directly with the cloud updated_at. Clock skew between
        // devices can therefore tip the choice.
        DateTime localTime = hasLocal ? File.GetLastWriteTimeUtc(localPath) : DateTime.MinValue;
        (FetchResult result, CloudSave? cloud) = await FetchCloudAsync().ConfigureAwait(false);
        SyncMeta meta = LoadMeta();
        Log($"load: user={TelnelinSession.Instance.UserId} local={hasLocal} fetch={result} " +
            $"cloudAt={cloud?.UpdatedAt:o} dir={GameState.GetSaveDirectory()}");

        // Could not reach the cloud. Never let that cost the player their game:
        // the local copy is authoritative until we can talk to the server again.
        if (result == FetchResult.Error)
        {
            // Even when it cannot be compared with the cloud, the local copy is marked dirty so it
            // is pushed once the server is reachable again.
            if (hasLocal && GameState.Instance.LoadFromDisk()) { MarkDirty(); return SaveSource.Local; }
            LastError = hasLocal
                ? "Your saved game on this device could not be read."
                : "Couldn't reach your saved game. Check your connection.";
            return SaveSource.Failed;
        }

        // Definitively nothing in the cloud.
        if (cloud == null)
        {
            if (hasLocal && GameState.Instance.LoadFromDisk()) { MarkDirty(); return SaveSource.Local; }
            return SaveSource.None;
        }

        // A local save written no earlier than the cloud copy wins.
        if (hasLocal && localTime >= cloud.UpdatedAt && GameState.Instance.LoadFromDisk())
        {
            // If a different device has since pushed a newer save, ours is about to
            // overwrite it. Keep it as a backup so a mistake is not unrecoverable.
            if (meta.LastSyncedUtc.HasValue && cloud.UpdatedAt > meta.LastSyncedUtc.Value
                                            && cloud.DeviceId != meta.DeviceId)
            {
                BackupToFile(localPath + ".cloud-backup.json", cloud.PayloadJson);
            }
            MarkDirty();
            return SaveSource.Local;
        }

        // Reached only when the cloud copy is newer. A local copy changed since the last agreed
        // sync is about to be replaced, so it is kept first.
        if (hasLocal && meta.LastSyncedUtc.HasValue && localTime > meta.LastSyncedUtc.Value)
        {
            BackupToFile(localPath + ".local-backup.json", File.ReadAllText(localPath));
        }

        if (GameState.Instance.LoadFromJson(cloud.PayloadJson))
        {
            // The cloud copy is written to disk so the next launch compares against it, and the
            // sync time is recorded as the cloud's own timestamp rather than now.
            File.WriteAllText(localPath, GameState.Instance.SerializeSave());
            SaveMeta(meta with { LastSyncedUtc = cloud.UpdatedAt });
            _dirty = false;
            return SaveSource.Cloud;
        }

        // A payload we could not apply. Say so rather than pretending.
        Log("cloud payload could not be loaded (unreadable or from a newer build)");
        // Falls back to local without marking it dirty, so an unreadable cloud save is not
        // overwritten from here.
        if (hasLocal && GameState.Instance.LoadFromDisk()) return SaveSource.Local;
        LastError = "Your saved game couldn't be opened. Please update the app.";
        return SaveSource.Failed;
    }

    // ------------------------------------------------------------------
    // Background push
    // ------------------------------------------------------------------

    /// <summary>Call once per frame (or per fixed update). Cheap when idle.</summary>
    public static void Tick(double elapsedSeconds)
    {
        _sinceLastPush += elapsedSeconds;
        if (!_dirty || _sinceLastPush < PushInterval.TotalSeconds) return;
        // At most one push in flight. The timer was already advanced, so the next tick after
        // completion retries.
        if (_pushing is { IsCompleted: false }) return;
        _pushing = PushAsync();
    }

    /// <summary>Pushes synchronously at shutdown so a quit does not lose the last minute.</summary>
    public static void FlushBlocking(TimeSpan timeout)
    {
        if (!_dirty || !TelnelinSession.Instance.IsSignedIn) return;
        // Runs on the thread pool so the wait does not deadlock on a captured context. After the
        // timeout the push may still be running and its result is lost.
        try { Task.Run(PushAsync).Wait(timeout); } catch { }
    }

    private static async Task PushAsync()
    {
        // Reset before any early return, so a signed-out or unloaded state waits a full interval
        // before trying again.
        _sinceLastPush = 0;
        if (!TelnelinSession.Instance.IsSignedIn) return;

        // Never upload a save that has not been loaded: a state without a last
        // place is empty and would overwrite a good cloud save.
        if (GameState.Instance.Save.LastPlace.Length == 0) return;
        SyncMeta meta = LoadMeta();
        DateTime now = DateTime.UtcNow;

        // Parsed into an element so the save is embedded as JSON, not as an escaped string.
        JsonElement payload = JsonDocument.Parse(GameState.Instance.SerializeSave()).RootElement;
        string body = JsonSerializer.Serialize(new
        {
            user_id = TelnelinSession.Instance.UserId,
            slot = Slot,
            schema_version = 9,
            payload,
            device_id = meta.DeviceId,
            updated_at = now
        }, Json);

        // Clear the flag before the await so a save that lands mid-request still
        // gets its own push on the next tick.
        _dirty = false;
        // Upsert on (user_id, slot): an existing row for this slot is merged over rather than
        // causing a conflict.
        HttpResponseMessage? resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/rest/v1/game_saves?on_conflict=user_id,slot", body,
            ("Prefer", "resolution=merge-duplicates,return=minimal")).ConfigureAwait(false);

        try
        {
            // A failed or absent response re-marks dirty, so the next interval retries with the
            // current state.
            if (resp != null && resp.IsSuccessStatusCode) { SaveMeta(meta with { LastSyncedUtc = now }); return; }
            _dirty = true;
            Log("push failed: " + (resp == null ? "no response" : ((int)resp.StatusCode).ToString()));
        }
        finally { resp?.Dispose(); }
    }

    // ------------------------------------------------------------------
    // Cloud I/O
    // ------------------------------------------------------------------

    private enum FetchResult { Ok, None, Error }

    private sealed record CloudSave(string PayloadJson, DateTime UpdatedAt, string? DeviceId);

    /// <summary>
    /// Distinguishes "no save exists" from "we could not ask".
    /// </summary>
    private static async Task<(FetchResult, CloudSave?)> FetchCloudAsync()
    {
        // Assumes a signed-in user. Callers reach this only after sign-in or restore.
        string user = TelnelinSession.Instance.UserId!;
        using HttpResponseMessage? resp = await TelnelinSession.Instance.SendAuthorisedAsync(HttpMethod.Get,
            $"/rest/v1/game_saves?user_id=eq.{user}&slot=eq.{Slot}&select=payload,updated_at,device_id,schema_version").ConfigureAwait(false);
        if (resp == null) return (FetchResult.Error, null); // not signed in, offline, or it timed out
        if (!resp.IsSuccessStatusCode)
        {
            Log($"fetch failed: HTTP {(int)resp.StatusCode}");
            return (FetchResult.Error, null);
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // An empty array is the only case reported as "no save". Any parse problem is reported
            // as Error so the local copy is protected.
            if (doc.RootElement.GetArrayLength() == 0) return (FetchResult.None, null);

            JsonElement row = doc.RootElement[0];
            string payload = row.GetProperty("payload").GetRawText();
            DateTime at = row.GetProperty("updated_at").GetDateTime().ToUniversalTime();
            string? device = row.TryGetProperty("device_id", out JsonElement d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() : null;
            return (FetchResult.Ok, new CloudSave(payload, at, device));
        }
        catch (Exception ex) { Log("fetch unreadable: " + ex.GetType().Name + " " + ex.Message); return (FetchResult.Error, null); }
    }

    private static void Log(string line)
    {
        // stdout too, so a console launch shows it — but the log file is the
        // reliable record, since this game is launched by double-click and the
        // console output is never visible.
        Console.WriteLine("LASSYNC " + line);
        try
        {
            File.AppendAllText(Path.Combine(GameState.GetSaveDirectory(), "sync.log"),
                $"[{DateTime.UtcNow:u}] {line}{Environment.NewLine}");
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Sync bookkeeping (which save we last agreed on, and which device pushed it)
    // ------------------------------------------------------------------

    private sealed record SyncMeta(string DeviceId, DateTime? LastSyncedUtc);

    /// <summary>
    /// Meta is per user, so switching accounts on one machine keeps separate device ids and sync
    /// times.
    /// </summary>
    private static string MetaPath() =>
        Path.Combine(GameState.GetSaveDirectory(), "sync_" + TelnelinSession.Instance.UserId + ".json");

    private static SyncMeta LoadMeta()
    {
        try
        {
            if (File.Exists(MetaPath()))
            {
                SyncMeta? loaded = JsonSerializer.Deserialize<SyncMeta>(File.ReadAllText(MetaPath()), Json);
                if (loaded != null && !string.IsNullOrEmpty(loaded.DeviceId)) return loaded;
            }
        }
        catch { }
        // A missing or corrupt meta file gets a new device id and no sync time. That disables the
        // backup rules in LoadBestAsync until the next successful sync.
        SyncMeta fresh = new(Guid.NewGuid().ToString("N"), null);
        SaveMeta(fresh);
        return fresh;
    }

    private static void SaveMeta(SyncMeta meta)
    {
        try { File.WriteAllText(MetaPath(), JsonSerializer.Serialize(meta)); } catch { }
    }

    /// <summary>
    /// Copies the legacy save to this user's save path the first time there is
    /// none yet. The old file is kept untouched.
    /// </summary>
    private static void AdoptLegacySave(string userSavePath)
    {
        string legacy = GameState.GetLegacySaveFilePath();
        // Never overwrites an existing user save, and does nothing when both paths are the same
        // file.
        if (userSavePath == legacy || File.Exists(userSavePath) || !File.Exists(legacy)) return;
        try { File.Copy(legacy, userSavePath); } catch { }
    }

    private static void BackupToFile(string path, string content)
    {
        try { File.WriteAllText(path, content); } catch { }
    }
}
