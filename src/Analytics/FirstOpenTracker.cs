using System.Net.Http;
using System.Text;
using System.Text.Json;
using WelneLia.Core.Net;
using WelneLia.Core.UI;

namespace WelneLia.Core.Analytics;

/// <summary>
/// The recorded outcome of one first-open attempt: <see cref="Ok"/> when the
/// attempt went through, plus the country / region codes the server returned.
/// </summary>
public sealed record FirstOpenResult(bool Ok, string? CountryCode, string? RegionCode);

/// <summary>
/// Records a player's first launch with the server, once per player / device,
/// and learns the country and region from the reply. POSTs the plain anon key
/// and a JSON body over the shared <see cref="Http"/> client.
/// </summary>
public static class FirstOpenTracker
{
    // Shared — never one per request.
    static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(15)};

    /// <summary>
    /// volatile because it is set on the background Task.Run thread and read by the caller on
    /// another.
    /// </summary>
    static volatile bool _countryLearned;

    /// <summary>
    /// Whether this run's attempt learned the country / region, consuming the
    /// flag. The caller uses it to re-fetch holidays under the new region.
    /// </summary>
    public static bool TakeCountryLearned()
    {
        // Read and clear are two steps, so two callers racing could both see true.
        if(!_countryLearned) return false;
        _countryLearned=false;
        return true;
    }

    /// <summary>The per-player flag file's home.</summary>
    public static string DefaultDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelneLia");

    static string FlagPath(string dir) => Path.Combine(dir, "firstopen.json");

    /// <summary>
    /// Whether an earlier version of the game ran on this device. Only shapes
    /// the server record; the per-player flag is what <see cref="RunAsync"/> keys off.
    /// </summary>
    public static bool IsExistingInstall(string dir)
    {
        try
        {
            if(File.Exists(Path.Combine(dir, "session.json"))) return true;
            // Any save file counts as an earlier install; an unreadable folder counts as none.
            return Directory.Exists(dir) && Directory.GetFiles(dir, "*save*.json").Length > 0;
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one first-open check. The per-player flag file is the gate: once
    /// on disk and a country is known, nothing is sent. Returns true when the
    /// player was just recorded. Failure-silent; a learned country and region
    /// are saved to the preferences.
    /// </summary>
    public static async Task<bool> RunAsync(
        string platform, string dir, Func<string, bool, Task<FirstOpenResult>> send,
        string? prefsPath = null)
    {
        var prefs=UiPreferences.Load(prefsPath);
        var flag=FlagPath(dir);
        bool done=File.Exists(flag);
        // A player who is recorded but whose country never arrived is sent again, so the region
        // can still be learned later.
        if(done && !string.IsNullOrEmpty(prefs.CountryCode)) return false;
        // Marked new only with no flag and no earlier data; a repeat send after the flag exists
        // passes false.
        bool @new=!done && !IsExistingInstall(dir);

        FirstOpenResult result;
        try{result=await send(platform, @new).ConfigureAwait(false);}
        catch{return false;} // network / JSON trouble: retry on the next open
        // A non-2xx reply leaves no flag so the next launch retries.
        if(!result.Ok) return false;

        if(!string.IsNullOrEmpty(result.CountryCode))
        {
            prefs.CountryCode=result.CountryCode;
            prefs.RegionCode=result.RegionCode;
            // Saved before the flag is written so a crash between the two resends rather than
            // losing the region.
            prefs.Save(prefsPath);
            _countryLearned=true; // this run's holiday cache was fetched under the old region
        }
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(flag, """{"recorded":true}""");
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException) {}
        return true;
    }

    public static async Task<FirstOpenResult> SendAsync(string platform, bool record)
    {
        using var msg=new HttpRequestMessage(HttpMethod.Post, AppConfig.SupabaseUrl+"/functions/v1/record-finance-game-first-open");
        msg.Headers.Add("apikey", AppConfig.SupabaseAnonKey);
        msg.Content=new StringContent(
            JsonSerializer.Serialize(new {platform, record}), Encoding.UTF8, "application/json");

        using var response=await Http.SendAsync(msg).ConfigureAwait(false);
        // Non-success yields Ok=false, which RunAsync treats as retry next time.
        if(!response.IsSuccessStatusCode) return new FirstOpenResult(false, null, null);

        return Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>Parses the <c>{country_code, region_code}</c> body; country/region nullable.</summary>
    public static FirstOpenResult Parse(string json)
    {
        try
        {
            using var doc=JsonDocument.Parse(json);
            return new FirstOpenResult(true,
                Str("country_code"), Str("region_code"));

            // Non-string values such as null or numbers read as a missing code.
            string? Str(string name) =>
                doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind==JsonValueKind.String
                    ? value.GetString() : null;
        }
        catch(JsonException)
        {
            // 2xx with something unreadable: the attempt went through server
            // side, so no retry.
            return new FirstOpenResult(true, null, null);
        }
    }

    /// <summary>Kicks the check off asynchronously; launch never waits on it.</summary>
    public static void Start()
    {
        // Setting TELNELIN_ANALYTICS to 0 turns the check off entirely; any other value leaves it on.
        if(Environment.GetEnvironmentVariable("TELNELIN_ANALYTICS")=="0") return;
        // Fire and forget; the outer catch keeps an exception from surfacing as an unobserved task
        // fault.
        _ = Task.Run(async () =>
        {
            try
            {
                await RunAsync(PlatformBridge.Platform ?? "unknown", DefaultDirectory(), SendAsync).ConfigureAwait(false);
            }
            catch{}
        });
    }
}
