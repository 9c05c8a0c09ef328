/*
 * Holds one process-wide sign-in session against an HTTP auth backend and sends authorised
 * requests on behalf of other code. Sign-in, registration and refresh all end in Apply, which sets
 * the tokens, user id and expiry, then writes the refresh token and email to session.json under
 * local application data. At startup, TryRestoreAsync reads that file back and trades the stored
 * refresh token for a fresh session. SendAuthorisedAsync refreshes the access token shortly before
 * it expires, then attaches it as a bearer header; SignOut and a definitive refresh rejection
 * delete the file.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelneLia.Core.Net;

public sealed class TelnelinSession
{
    public static TelnelinSession Instance { get; } = new();

    /// <summary>
    /// One client is shared by all requests; its 15-second timeout surfaces as
    /// TaskCanceledException, which FriendlyNetworkError maps to the connection message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// In this file these options are only passed when reading, where case-insensitive matching
    /// lets responses and session.json load whatever the property casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public string? UserId { get; private set; }
    public string? Email { get; private set; }
    /// <summary>
    /// Both must be set; the rejection path in RefreshAsync clears AccessToken, so a dead refresh
    /// token makes this false.
    /// </summary>
    public bool IsSignedIn => AccessToken != null && UserId != null;
    /// <summary>
    /// MinValue counts as already expired, so the first authorised call attempts a refresh whenever
    /// a refresh token exists.
    /// </summary>
    private DateTime _accessExpiresUtc = DateTime.MinValue;

    private TelnelinSession() { }

    private static string SessionPath()
    {
        // CreateDirectory does nothing if the folder already exists, so callers can write to the
        // returned path straight away.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelneLia");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "session.json");
    }

    public async Task<bool> TryRestoreAsync()
    {
        try
        {
            string path = SessionPath();
            if (!File.Exists(path)) return false;
            StoredSession? stored = JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(path), Json);
            // A file with no refresh token counts as no session; Email may be null, and Apply then
            // falls back to the email in the response.
            if (stored?.RefreshToken == null) return false;
            return await RefreshAsync(stored.RefreshToken, stored.Email);
        }
        catch { return false; }
    }

    public async Task<AuthResult> SignInAsync(string email, string password)
    {
        try
        {
            string body = JsonSerializer.Serialize(new { email, password });
            using HttpRequestMessage req = Build(HttpMethod.Post, "/auth/v1/token?grant_type=password", body);
            using HttpResponseMessage resp = await Http.SendAsync(req);
            string json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return new AuthResult(false, ExtractError(json) ?? "Sign-in failed");

            SessionDto? dto = JsonSerializer.Deserialize<SessionDto>(json, Json);
            if (dto?.AccessToken == null) return new AuthResult(false, "No session returned");
            Apply(dto, email);
            return new AuthResult(true, null);
        }
        catch (Exception ex) { return new AuthResult(false, FriendlyNetworkError(ex)); }
    }

    public async Task<AuthResult> RegisterAsync(string displayName, string email, string password,
        string? agentCode = null)
    {
        try
        {
            // Blank codes are sent as null; any other code is trimmed and upper-cased, so " ab12 "
            // becomes "AB12".
            string? code = string.IsNullOrWhiteSpace(agentCode) ? null : agentCode.Trim().ToUpperInvariant();
            string body = JsonSerializer.Serialize(new { email, password, display_name = displayName, agent_code = code });
            using HttpRequestMessage req = Build(HttpMethod.Post, "/functions/v1/game-register", body);
            using HttpResponseMessage resp = await Http.SendAsync(req);
            string json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return new AuthResult(false, ExtractError(json) ?? "Registration failed");

            RegisterDto? rdto = JsonSerializer.Deserialize<RegisterDto>(json, Json);
            if (rdto?.AccessToken == null)
                return new AuthResult(false, "Registration succeeded but no session was returned");
            // The register response carries no expiry or user object, so one is built here with
            // ExpiresIn fixed at 3600 seconds and a missing user id becoming "".
            SessionDto dto = new()
            {
                AccessToken = rdto.AccessToken, RefreshToken = rdto.RefreshToken, ExpiresIn = 3600,
                User = new UserDto { Id = rdto.UserId ?? "", Email = email }
            };
            Apply(dto, email);
            return new AuthResult(true, null);
        }
        catch (Exception ex) { return new AuthResult(false, FriendlyNetworkError(ex)); }
    }

    public void SignOut()
    {
        // In-memory state is cleared first, so IsSignedIn is false even if deleting the file
        // fails.
        AccessToken = RefreshToken = UserId = Email = null;
        _accessExpiresUtc = DateTime.MinValue;
        try { string p = SessionPath(); if (File.Exists(p)) File.Delete(p); } catch { }
    }

    public async Task<HttpResponseMessage?> SendAuthorisedAsync(
        HttpMethod method, string pathAndQuery, string? jsonBody = null,
        params (string, string)[] extraHeaders)
    {
        // Null means "no usable session", as distinct from a genuine response
        // such as 401 or 409 — callers need to tell those apart.
        if (!IsSignedIn) return null;
        try
        {
            // Refreshing 60 seconds early keeps a token from lapsing mid-request: a token applied
            // at second 0 with expires_in 3600 is refreshed on the first call from second 3540.
            // The refresh result is not checked, so the request goes out with whatever AccessToken
            // holds afterwards.
            if (DateTime.UtcNow >= _accessExpiresUtc.AddSeconds(-60) && RefreshToken != null)
                await RefreshAsync(RefreshToken, Email).ConfigureAwait(false);

            using HttpRequestMessage req = Build(method, pathAndQuery, jsonBody);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            // TryAddWithoutValidation passes values such as the Prefer header through without the
            // typed-header parser; if a header cannot be added, it is skipped.
            foreach ((string name, string value) in extraHeaders) req.Headers.TryAddWithoutValidation(name, value);
            // The caller owns the returned response and must dispose it; any exception, timeouts
            // included, becomes null.
            return await Http.SendAsync(req).ConfigureAwait(false);
        }
        catch { return null; }
    }

    private async Task<bool> RefreshAsync(string refreshToken, string? email)
    {
        try
        {
            string body = JsonSerializer.Serialize(new { refresh_token = refreshToken });
            using HttpRequestMessage req = Build(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token", body);
            using HttpResponseMessage resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                // Only a definitive rejection — a revoked or expired refresh token — means
                // the stored session is dead. We must NOT treat an outage (5xx)
                // or rate-limiting as proof it's gone: doing so wiped the
                // saved session and forced the player to log in again, even though their
                // refresh token was still valid. GoTrue returns 400/401/403 for these.
                int code = (int)resp.StatusCode;
                if (code is 400 or 401 or 403)
                {
                    // Deleting the file makes the next TryRestoreAsync return false at once, and
                    // clearing AccessToken makes IsSignedIn false now; UserId and Email stay set.
                    try { string p = SessionPath(); if (File.Exists(p)) File.Delete(p); } catch { }
                    AccessToken = RefreshToken = null;
                }
                return false;
            }
            SessionDto? dto = JsonSerializer.Deserialize<SessionDto>(
                await resp.Content.ReadAsStringAsync(), Json);
            // A success body with no access token leaves the current session untouched.
            if (dto?.AccessToken == null) return false;
            Apply(dto, email);
            return true;
        }
        catch { return false; }
    }

    private void Apply(SessionDto s, string? email)
    {
        AccessToken = s.AccessToken;
        RefreshToken = s.RefreshToken;
        UserId = s.User?.Id;
        // The caller's email wins, so a restored session keeps the stored address; otherwise the
        // email in the response is used.
        Email = email ?? s.User?.Email;
        // A missing or zero expires_in falls back to an hour, so 0 yields an expiry 3600 seconds
        // from now.
        _accessExpiresUtc = DateTime.UtcNow.AddSeconds(s.ExpiresIn > 0 ? s.ExpiresIn : 3600);
        try
        {
            // Only the refresh token and email are persisted; the access token and user id come
            // back from the next refresh.
            string json = JsonSerializer.Serialize(new StoredSession { RefreshToken = RefreshToken, Email = Email });
            // A failed write is ignored, so the session works for this run but cannot be restored
            // after a restart.
            File.WriteAllText(SessionPath(), json);
        }
        catch { }
    }

    private static HttpRequestMessage Build(HttpMethod method, string pathAndQuery, string? body)
    {
        // pathAndQuery is appended as-is to the configured base URL, which is why callers pass it
        // with a leading slash.
        HttpRequestMessage req = new(method, AppConfig.SupabaseUrl + pathAndQuery);
        // Every request, signed in or not, carries the configured apikey header; only
        // SendAuthorisedAsync adds the bearer token.
        req.Headers.Add("apikey", AppConfig.SupabaseAnonKey);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return req;
    }

    internal static string? ExtractError(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Keys are tried in this order and the first string value wins, so a body with both
            // "msg" and "error" returns msg. Non-JSON bodies or no match give null, and callers
            // then use their own text.
            foreach (string key in new[] { "error_description", "msg", "message", "error" })
                if (doc.RootElement.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String)
                    return v.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Only transport failures and timeouts get the generic message; any other exception shows its
    /// own message.
    /// </summary>
    private static string FriendlyNetworkError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException
            ? "Can't reach the TELNELIN servers. Check your connection and try again."
            : ex.Message;

    // ---- wire DTOs ----
    private sealed class SessionDto
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        /// <summary>
        /// An absent expires_in deserialises to 0, which Apply treats as 3600 seconds.
        /// </summary>
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("user")] public UserDto? User { get; set; }
    }

    private sealed class UserDto
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
    }

    private sealed class RegisterDto
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("user_id")] public string? UserId { get; set; }
    }

    /// <summary>
    /// This is the on-disk shape of session.json. It is written with default options, so its
    /// property names appear exactly as declared.
    /// </summary>
    private sealed class StoredSession
    {
        public string? RefreshToken { get; set; }
        public string? Email { get; set; }
    }
}
