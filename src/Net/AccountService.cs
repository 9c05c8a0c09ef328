/*
 * Wraps the launcher's calls to the account backend. Each method sends one request through
 * TelnelinSession.Instance.SendAuthorisedAsync, turns the body into a small result and disposes
 * the response. A null response means no answer came back, and most methods turn it, an error
 * status or an unreadable body into null, false, 0 or an outcome value. LoadAccountAsync chains
 * the others in a set order: an optional monthly grant, an entitlement read, a conditional trial
 * claim, then a second read.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelneLia.Core.Net;

/// <summary>The signed-in player's own record, as stored.</summary>
public sealed record AccountProfile(string DisplayName, MemberTier Tier, int XpBalance);

public sealed record SpendResult(SpendOutcome Outcome, int XpBalance);

/// <summary>The launcher's calls into the account backend.</summary>
public static class AccountService
{
    /// <summary>
    /// Case-insensitive matching lets a key such as "Display_Name" still bind to the lower-case
    /// names declared on the row classes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Asks the backend to link the game agent. Best effort and silent.</summary>
    public static async Task LinkAgentAsync()
    {
        // Every exception, including a failed connection, is swallowed, so callers learn nothing
        // about the outcome.
        try
        {
            // Only disposed; its status and body are never read.
            using var response = await TelnelinSession.Instance.SendAuthorisedAsync(
                    HttpMethod.Post, "/functions/v1/game-agent-link", "{}")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    public static async Task<AccountProfile?> GetProfileAsync()
    {
        var session = TelnelinSession.Instance;
        // Filters profiles to the row whose id equals the session's user id and selects just three
        // columns.
        var resp = await session.SendAuthorisedAsync(
            HttpMethod.Get,
            $"/rest/v1/profiles?id=eq.{session.UserId}&select=display_name,tier,xp_total");
        try
        {
            if (resp is null || !resp.IsSuccessStatusCode)
            {
                return null;
            }
            try
            {
                // The endpoint answers with a JSON array; a malformed body throws here and the
                // catch below turns it into null.
                var rows = JsonSerializer.Deserialize<ProfileRow[]>(await resp.Content.ReadAsStringAsync(), Json);
                // An empty array, meaning no profile row, gives null; rows after the first are
                // ignored.
                var row = rows is { Length: > 0 } ? rows[0] : null;
                // A missing display name becomes an empty string and a missing xp_total stays 0.
                return row is null ? null : new AccountProfile(row.DisplayName ?? "", ParseTier(row.Tier), row.XpTotal);
            }
            catch (Exception)
            {
                return null;
            }
        }
        finally
        {
            // Runs on every return path, including those inside the inner try.
            resp?.Dispose();
        }
    }

    /// <summary>Deducts between 1 and 10 minutes of play time from the account.</summary>
    public static async Task<SpendResult> SpendMinutesAsync(int minutes, Guid sessionId, int knownBalance)
    {
        // Out-of-range requests are pulled into range rather than rejected: 0 becomes 1 and 25
        // becomes 10.
        minutes = Math.Clamp(minutes, 1, 10);
        var body = JsonSerializer.Serialize(new { p_minutes = minutes, p_session_id = sessionId });
        var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/rest/v1/rpc/game_xp_spend", body);
        if (resp is null)
        {
            // With no response, the caller's own known balance is echoed back.
            return new SpendResult(SpendOutcome.Offline, knownBalance);
        }
        try
        {
            // The RPC returns the new balance on success, otherwise an error message
            // that names the reason.
            var text = await resp.Content.ReadAsStringAsync();
            // Success needs a 2xx status and a body that is a bare integer once trimmed, e.g.
            // "42"; anything else falls through to the message checks.
            if (resp.IsSuccessStatusCode && int.TryParse(text.Trim(), out var balance))
            {
                return new SpendResult(SpendOutcome.Ok, balance);
            }
            if (text.Contains("insufficient_xp", StringComparison.Ordinal))
            {
                // Reported with a balance of 0, not knownBalance.
                return new SpendResult(SpendOutcome.InsufficientXp, 0);
            }
            if (text.Contains("subscription_required", StringComparison.Ordinal))
            {
                return new SpendResult(SpendOutcome.SubscriptionRequired, knownBalance);
            }
            // Any other body, including a success status with a non-numeric body, is a generic
            // error that keeps the known balance.
            return new SpendResult(SpendOutcome.Error, knownBalance);
        }
        finally
        {
            // Exceptions from reading the body are not caught here; they reach the caller after
            // this dispose.
            resp.Dispose();
        }
    }

    public static async Task<bool> ClaimFreeTrialAsync()
    {
        var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/rest/v1/rpc/game_claim_trial", "{}");
        try
        {
            if (resp is null || !resp.IsSuccessStatusCode)
            {
                return false;
            }
            // True only when the trimmed body is exactly "true"; any other text gives false.
            return (await resp.Content.ReadAsStringAsync()).Trim() == "true";
        }
        finally
        {
            resp?.Dispose();
        }
    }

    public static async Task<Entitlement?> GetEntitlementAsync()
    {
        var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/rest/v1/rpc/game_entitlement", "{}");
        try
        {
            if (resp is null || !resp.IsSuccessStatusCode)
            {
                return null;
            }
            try
            {
                // Unlike the profile query, this body is read as one JSON object; keys it lacks
                // leave defaults such as 0 XP and false flags.
                var row = JsonSerializer.Deserialize<EntitlementRow>(await resp.Content.ReadAsStringAsync(), Json);
                if (row is null)
                {
                    return null;
                }
                return new Entitlement(
                    ParseTier(row.Tier), row.Xp, row.TrialClaimed,
                    row.SubStatus, row.SubInterval, row.SubPeriodEnd, row.TrialXpLeft,
                    row.AgeKnown, row.IsMinor, row.ParentEmail, row.ParentOk,
                    row.SubFamily, row.OwnsFamily);
            }
            catch (Exception)
            {
                return null;
            }
        }
        finally
        {
            resp?.Dispose();
        }
    }

    /// <summary>Everything one sign-in needs to know about the account's standing and time:
    /// claims the monthly grant first when asked, then reads the entitlement back.</summary>
    public static async Task<Entitlement?> LoadAccountAsync(bool claimMonthly)
    {
        if (claimMonthly)
        {
            // Claimed before the first read so the entitlement already reflects it; the granted
            // amount is discarded here.
            await ClaimMonthlyXpAsync();
        }
        var first = await GetEntitlementAsync();
        // Claiming a trial tops the balance up, so the entitlement is read again rather than assumed.
        var e = first;
        // A trial is tried only for an account that has never claimed one and holds under 4 XP: Xp
        // 3 qualifies, Xp 4 does not. A failed first read skips this and returns null.
        if (e is not null && !e.TrialClaimed && e.Xp < 4)
        {
            var claimed = await ClaimFreeTrialAsync();
            if (claimed)
            {
                first = await GetEntitlementAsync();
                // If the re-read fails, the pre-claim entitlement is kept.
                e = first ?? e;
            }
        }
        return e;
    }

    /// <summary>Claims the monthly XP grant. Returns the amount granted, or 0 when nothing was
    /// granted or the call failed.</summary>
    public static async Task<int> ClaimMonthlyXpAsync()
    {
        var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/rest/v1/rpc/game_claim_monthly_xp", "{}");
        try
        {
            if (resp is null || !resp.IsSuccessStatusCode)
            {
                return 0;
            }
            // A non-numeric body counts as nothing granted, the same as a failure.
            return int.TryParse((await resp.Content.ReadAsStringAsync()).Trim(), out var granted)
                ? granted
                : 0;
        }
        finally
        {
            resp?.Dispose();
        }
    }

    /// <summary>
    /// Shape of the game_entitlement body; each snake_case key maps onto a property that
    /// Entitlement is built from.
    /// </summary>
    private sealed class EntitlementRow
    {
        [JsonPropertyName("tier")] public string? Tier { get; set; }
        [JsonPropertyName("xp")] public int Xp { get; set; }
        [JsonPropertyName("trial_claimed")] public bool TrialClaimed { get; set; }
        [JsonPropertyName("sub_status")] public string? SubStatus { get; set; }
        [JsonPropertyName("sub_interval")] public string? SubInterval { get; set; }
        [JsonPropertyName("sub_period_end")] public DateTime? SubPeriodEnd { get; set; }
        [JsonPropertyName("trial_xp_left")] public int TrialXpLeft { get; set; }
        [JsonPropertyName("age_known")] public bool AgeKnown { get; set; }
        [JsonPropertyName("is_minor")] public bool IsMinor { get; set; }
        [JsonPropertyName("parent_email")] public string? ParentEmail { get; set; }
        [JsonPropertyName("parent_ok")] public bool ParentOk { get; set; }
        [JsonPropertyName("sub_family")] public bool SubFamily { get; set; }
        [JsonPropertyName("owns_family")] public bool OwnsFamily { get; set; }
    }

    private sealed class ProfileRow
    {
        [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
        [JsonPropertyName("tier")] public string? Tier { get; set; }
        [JsonPropertyName("xp_total")] public int XpTotal { get; set; }
    }

    /// <summary>
    /// Exact, case-sensitive matching: "platinum" gives Platinum; null, empty or "free" give Free;
    /// anything else, e.g. "Platinum" or "gold", counts as Paid.
    /// </summary>
    private static MemberTier ParseTier(string? tier) => tier switch
    {
        "platinum" => MemberTier.Platinum,
        "free" or null or "" => MemberTier.Free,
        _ => MemberTier.Paid,
    };
}
