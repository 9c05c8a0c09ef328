/*
 * Wraps the account's store calls. Each method builds a JSON body, sends it through the session's
 * authorised request helper, and turns the reply, or the lack of one, into something the UI can
 * show. Checkout and the billing page share ReadUrlAsync, which yields either a URL or a
 * user-facing error. Code redemption maps server error tokens to messages, and family-code listing
 * falls back to an empty array on any failure. RefreshAsync reloads the entitlement, stores it in
 * Current and pushes it into the XP meter; Seed lets the meter set Current from its own syncs.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelneLia.Core.Net;

/// <summary>
/// Every result built in this class has exactly one of Url or Error set.
/// </summary>
public sealed record CheckoutResult(string? Url, string? Error);

/// <summary>
/// Used is true when the server row has a non-null redeemed_by.
/// </summary>
public sealed record FamilyCode(string Code, bool Used, bool Revoked);

public static class StoreService
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static async Task<CheckoutResult> StartCheckoutAsync(
        GameProduct product, DateTime? birth = null, string? parentEmail = null, bool adultOk = false)
    {
        string id = product.Id;

        // Kids and period apply only to family products. For any other product both are null and
        // are written as JSON nulls.
        int? kids = product.Kind == ProductKind.Family ? product.Kids : null;
        string? period = product.Kind == ProductKind.Family ? (product.Yearly ? "year" : "month") : null;

        // The birth date is always formatted as yyyy-MM-dd in the invariant culture. A blank or
        // whitespace email is sent as null, and any other email is trimmed.
        var body = JsonSerializer.Serialize(new
        {
            product = id, kids, period,
            birth = birth?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            parentEmail = string.IsNullOrWhiteSpace(parentEmail) ? null : parentEmail.Trim(),
            adultOk
        });
        using var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/functions/v1/game-checkout", body);
        // A null response is reported as a connection problem, not as a server refusal.
        if (resp == null)
            return new CheckoutResult(null, "Can't reach the Brightvale servers. Check your connection and try again.");
        return await ReadUrlAsync(resp, "Checkout isn't available right now.");
    }

    public static async Task<string?> RedeemFamilyCodeAsync(string code)
    {
        // A null code becomes an empty string. Codes are trimmed and upper-cased, so "ab12 " is
        // sent as "AB12".
        var body = JsonSerializer.Serialize(new { code = (code ?? "").Trim().ToUpperInvariant() });
        using var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/rest/v1/rpc/game_redeem_family_code", body);
        if (resp == null)
            return "Can't reach the Brightvale servers. Check your connection and try again.";
        // A null return means success; any non-success status is turned into a message.
        if (resp.IsSuccessStatusCode)
            return null;
        return RedeemError(await resp.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Matching is by ordinal, case-sensitive substring in the order listed, so text holding
    /// several tokens gets the first match. Empty or unmatched text falls through to the generic
    /// message.
    /// </summary>
    public static string RedeemError(string serverText)
    {
        var t = serverText;
        if (t.Contains("code_unknown", StringComparison.Ordinal))
            return "That code was not recognised. Check it and try again.";
        if (t.Contains("code_used", StringComparison.Ordinal))
            return "That code has already been used.";
        if (t.Contains("code_revoked", StringComparison.Ordinal))
            return "That code belongs to a family plan that is no longer active.";
        if (t.Contains("family_inactive", StringComparison.Ordinal))
            return "That family plan is not active at the moment.";
        if (t.Contains("already_subscribed", StringComparison.Ordinal))
            return "You already have your own game subscription. Cancel it first (Manage subscription), then use the code.";
        if (t.Contains("already_in_family", StringComparison.Ordinal))
            return "You are already part of a family plan.";
        if (t.Contains("platinum_member", StringComparison.Ordinal))
            return "Brightvale Platinum members already play with XP and do not need a code.";
        return "Couldn't use that code right now. Try again in a moment.";
    }

    public static async Task<FamilyCode[]> GetFamilyCodesAsync()
    {
        using var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Get, "/rest/v1/game_family_codes?select=code,redeemed_by,revoked&order=created_at.asc");
        // A missing or failed response gives an empty array, which the caller cannot tell apart
        // from having no codes.
        if (resp == null || !resp.IsSuccessStatusCode)
            return Array.Empty<FamilyCode>();
        try
        {
            var json = await resp.Content.ReadAsStringAsync();
            // A JSON null body gives no rows; malformed JSON is caught below and also gives an
            // empty array.
            var rows = JsonSerializer.Deserialize<FamilyCodeRow[]>(json, Json) ?? Array.Empty<FamilyCodeRow>();
            var codes = new FamilyCode[rows.Length];
            for (int i = 0; i < rows.Length; i++)
                codes[i] = new FamilyCode(rows[i].Code ?? "", rows[i].RedeemedBy != null, rows[i].Revoked);
            return codes;
        }
        catch { return Array.Empty<FamilyCode>(); }
    }

    /// <summary>
    /// Null until RefreshAsync succeeds or Seed is called.
    /// </summary>
    public static Entitlement? Current { get; private set; }

    public static async Task<CheckoutResult> ManageSubscriptionAsync()
    {
        using var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/functions/v1/game-portal", "{}");
        if (resp == null)
            return new CheckoutResult(null, "Can't reach the Brightvale servers. Check your connection and try again.");
        return await ReadUrlAsync(resp, "The billing page isn't available right now.");
    }

    public static async Task<bool> DeleteAccountAsync()
    {
        using var resp = await TelnelinSession.Instance.SendAuthorisedAsync(
            HttpMethod.Post, "/functions/v1/game-delete-account", "{}");
        return resp != null && resp.IsSuccessStatusCode;
    }

    public static async Task<bool> RefreshAsync()
    {
        // If loading fails, false is returned and both Current and the meter keep their previous
        // state.
        var ent = await AccountService.LoadAccountAsync(claimMonthly: true);
        if (ent == null)
            return false;
        Current = ent;
        // Refresh also clears the meter's subscription-rejected flag.
        XpMeter.Instance.Refresh(ent);
        return true;
    }

    public static void Seed(Entitlement e) => Current = e;

    /// <summary>
    /// The body is read before the status is checked because an error reply may carry its own error
    /// text.
    /// </summary>
    private static async Task<CheckoutResult> ReadUrlAsync(HttpResponseMessage resp, string fallback)
    {
        var json = await resp.Content.ReadAsStringAsync();
        try
        {
            var dto = JsonSerializer.Deserialize<UrlDto>(json, Json);
            // A URL is accepted only with a success status and a non-empty url. For example, a 400
            // reply with an error field "x" yields Error "x", and a reply with neither field
            // yields the fallback.
            if (resp.IsSuccessStatusCode && !string.IsNullOrEmpty(dto?.Url))
                return new CheckoutResult(dto.Url, null);
            return new CheckoutResult(null, string.IsNullOrEmpty(dto?.Error) ? fallback : dto.Error);
        }
        catch { return new CheckoutResult(null, fallback); }
    }

    /// <summary>
    /// Maps the snake_case columns requested in GetFamilyCodesAsync.
    /// </summary>
    private sealed class FamilyCodeRow
    {
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("redeemed_by")] public string? RedeemedBy { get; set; }
        [JsonPropertyName("revoked")] public bool Revoked { get; set; }
    }

    private sealed class UrlDto
    {
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
