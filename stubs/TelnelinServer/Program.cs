// Stand-in for the TELNELIN account backend: the auth, REST, RPC and function calls of src/Net.
// Start: dotnet run --project stubs/TelnelinServer -- --urls http://127.0.0.1:5199
// The game finds it through TELNELIN_API=http://127.0.0.1:5199.
// Accounts and saves live in memory for the server's run. Every account answers
// as unpaid (free tier, no subscription, no trial or XP granted, checkout refused); no route sets one.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

AccountApp.Build(args, new Db()).Run();

/// <summary>Builds the stand-in's app over an account store: Program runs it, the tests host it in their own process.</summary>
public static class AccountApp
{
    public static WebApplication Build(string[] args, Db db)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5199");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();

        static IResult Err(int status, object body) => Results.Json(body, statusCode: status);
        static IResult RpcError(string message) => Err(400, new { code = "P0001", details = (string?)null, hint = (string?)null, message });
        static IResult Scalar(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json");
        static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static string Hash(string password, string salt) =>
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 20_000, HashAlgorithmName.SHA256, 32));
        static bool Entitled(Account a) => a.Tier == "platinum" || a.SubStatus is "active" or "trialing" or "past_due";

        (string Access, string Refresh) Issue(Account a)
        {
            foreach (var old in db.AccessTokens.Where(t => t.Value.ExpiresUtc < DateTime.UtcNow).ToList()) db.AccessTokens.Remove(old.Key);
            // Tokens here are random URL-safe strings, not the JWTs that PostgREST reads, so a
            // client can decode no claims or expiry from them; only this server's token tables
            // give them meaning.
            string access = NewToken(), refresh = NewToken();
            db.AccessTokens[access] = new AccessToken(a.Id, DateTime.UtcNow.AddSeconds(3600));
            db.RefreshTokens[refresh] = a.Id;
            return (access, refresh);
        }

        object Session(Account a)
        {
            var (access, refresh) = Issue(a);
            return new { access_token = access, token_type = "bearer", expires_in = 3600, refresh_token = refresh, user = new { id = a.Id, email = a.Email } };
        }

        // Runs an authorised call under the lock: the bearer token names the account.
        IResult Authed(HttpRequest req, Func<Account, IResult> handle)
        {
            string header = req.Headers.Authorization.ToString();
            lock (db)
            {
                Account? a = header.StartsWith("Bearer ") && db.AccessTokens.TryGetValue(header[7..], out var t) && t.ExpiresUtc > DateTime.UtcNow
                    ? db.Accounts.Values.FirstOrDefault(x => x.Id == t.UserId) : null;
                if (a == null) return Err(401, new { code = "PGRST301", message = "JWT expired or invalid" });
                IResult result = handle(a);
                return result;
            }
        }

        object EntitlementRow(Account a) => new
        {
            tier = a.Tier, xp = a.Xp, trial_claimed = a.TrialClaimed, sub_status = a.SubStatus, sub_interval = a.SubInterval,
            sub_period_end = a.SubPeriodEnd, trial_xp_left = a.TrialXpLeft,
            // Nothing records an age, a parent or a family plan here.
            age_known = false, is_minor = false, parent_email = (string?)null, parent_ok = false, sub_family = false, owns_family = false
        };

        // PostgREST-style reading: eq. filters on the query string, then the select list.
        static JsonArray Query(IEnumerable<JsonObject> rows, IQueryCollection q)
        {
            // Every query key but select, order and on_conflict is read as a filter, and a filter
            // not written as eq. matches no row. So order is never applied, and limit or offset
            // leave the result empty, whereas PostgREST sorts, pages and takes other operators
            // such as gt. or in.
            var filters = q.Where(kv => kv.Key is not ("select" or "order" or "on_conflict")).ToList();
            // The select list is split on commas alone, so a column written with a space, an alias
            // or a cast comes back as null under that literal key, where PostgREST resolves it.
            string select = q["select"].ToString();
            return new JsonArray(rows
                .Where(r => filters.All(f => f.Value.ToString().StartsWith("eq.") && r[f.Key]?.ToString() == f.Value.ToString()[3..]))
                .Select(r => (JsonNode)(select is "" or "*" ? r.DeepClone()
                    : new JsonObject(select.Split(',').Select(c => KeyValuePair.Create(c, r[c]?.DeepClone())))))
                .ToArray());
        }

        app.MapPost("/auth/v1/token", (string grant_type, TokenRequest body) =>
        {
            lock (db)
            {
                IResult result;
                if (grant_type == "password")
                {
                    Account? a = db.Accounts.GetValueOrDefault((body.Email ?? "").Trim().ToLowerInvariant());
                    result = a != null && Hash(body.Password ?? "", a.Salt) == a.PasswordHash
                        ? Results.Json(Session(a))
                        : Err(400, new { error = "invalid_grant", error_description = "Invalid login credentials" });
                }
                else if (grant_type == "refresh_token")
                {
                    // Refresh tokens rotate: each one works once.
                    Account? a = body.RefreshToken != null && db.RefreshTokens.Remove(body.RefreshToken, out var userId)
                        ? db.Accounts.Values.FirstOrDefault(x => x.Id == userId) : null;
                    result = a != null
                        ? Results.Json(Session(a))
                        : Err(400, new { error = "invalid_grant", error_description = "Invalid Refresh Token: Refresh Token Not Found" });
                }
                else result = Err(400, new { error = "unsupported_grant_type", error_description = "Unsupported grant type" });
                return result;
            }
        });

        app.MapPost("/functions/v1/game-register", (RegisterRequest body) =>
        {
            string email = (body.Email ?? "").Trim().ToLowerInvariant();
            if (!email.Contains('@')) return Err(400, new { error = "Enter a valid email address." });
            if ((body.Password ?? "").Length < 6) return Err(400, new { error = "Password should be at least 6 characters." });
            lock (db)
            {
                if (db.Accounts.ContainsKey(email)) return Err(400, new { error = "An account with this email already exists." });
                string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                var a = new Account { Email = email, DisplayName = body.DisplayName ?? "", Salt = salt, PasswordHash = Hash(body.Password!, salt) };
                db.Accounts[email] = a;
                var (access, refresh) = Issue(a);
                return Results.Json(new { access_token = access, refresh_token = refresh, user_id = a.Id });
            }
        });

        app.MapPost("/functions/v1/game-agent-link", (HttpRequest req) => Authed(req, a => Results.Json(new { })));
        app.MapPost("/functions/v1/game-checkout", (HttpRequest req) =>
            Authed(req, a => Err(400, new { error = "Checkout isn't available on this server." })));
        app.MapPost("/functions/v1/game-portal", (HttpRequest req) =>
            Authed(req, a => Err(400, new { error = "The billing page isn't available on this server." })));
        app.MapPost("/functions/v1/game-delete-account", (HttpRequest req) => Authed(req, a =>
        {
            db.Accounts.Remove(a.Email);
            foreach (var t in db.AccessTokens.Where(t => t.Value.UserId == a.Id).ToList()) db.AccessTokens.Remove(t.Key);
            foreach (var t in db.RefreshTokens.Where(t => t.Value == a.Id).ToList()) db.RefreshTokens.Remove(t.Key);
            db.Saves.RemoveAll(s => s["user_id"]?.ToString() == a.Id);
            return Results.Json(new { });
        }));
        // A loopback caller has no country to learn.
        app.MapPost("/functions/v1/record-finance-game-first-open", () =>
            Results.Json(new { country_code = (string?)null, region_code = (string?)null }));

        app.MapGet("/rest/v1/profiles", (HttpRequest req) => Authed(req, a => Results.Json(Query(
            [new JsonObject { ["id"] = a.Id, ["display_name"] = a.DisplayName, ["tier"] = a.Tier, ["xp_total"] = a.Xp }], req.Query))));

        // Family codes come only with a family plan, which checkout never sells here.
        app.MapGet("/rest/v1/game_family_codes", (HttpRequest req) => Authed(req, a => Results.Json(new JsonArray())));

        app.MapPost("/rest/v1/rpc/game_xp_spend", (HttpRequest req, SpendRequest body) => Authed(req, a =>
        {
            if (body.PMinutes is < 1 or > 10) return RpcError("invalid_minutes");
            // A retried batch (same session id) is not charged twice.
            if (a.SpentSessions.Contains(body.PSessionId)) return Scalar(a.Xp);
            int cost = body.PMinutes * 4;
            if (a.Xp < cost) return RpcError("insufficient_xp");
            if (!Entitled(a) && a.TrialXpLeft < cost) return RpcError("subscription_required");
            a.Xp -= cost;
            if (!Entitled(a)) a.TrialXpLeft -= cost;
            a.SpentSessions.Add(body.PSessionId);
            return Scalar(a.Xp);
        }));
        app.MapPost("/rest/v1/rpc/game_claim_trial", (HttpRequest req) => Authed(req, a => Scalar(false)));
        app.MapPost("/rest/v1/rpc/game_claim_monthly_xp", (HttpRequest req) => Authed(req, a => Scalar(0)));
        app.MapPost("/rest/v1/rpc/game_entitlement", (HttpRequest req) => Authed(req, a => Results.Json(EntitlementRow(a))));
        app.MapPost("/rest/v1/rpc/game_redeem_family_code", (HttpRequest req) => Authed(req, a =>
            RpcError(a.Tier == "platinum" ? "platinum_member" : Entitled(a) ? "already_subscribed" : "code_unknown")));

        app.MapGet("/rest/v1/game_saves", (HttpRequest req) => Authed(req, a =>
            Results.Json(Query(db.Saves.Where(s => s["user_id"]?.ToString() == a.Id), req.Query))));
        // The body is bound as a single JSON object, where PostgREST also accepts an array of rows
        // in one request.
        app.MapPost("/rest/v1/game_saves", (HttpRequest req, JsonObject row) => Authed(req, a =>
        {
            if (row["user_id"]?.ToString() != a.Id)
                return Err(403, new { code = "42501", message = "new row violates row-level security policy for table \"game_saves\"" });
            string[] keys = (req.Query["on_conflict"].ToString() is { Length: > 0 } oc ? oc : "user_id,slot").Split(',');
            if (keys.Any(k => row[k] == null)) return Err(400, new { code = "23502", message = "null value in a key column of \"game_saves\"" });
            JsonObject? existing = db.Saves.FirstOrDefault(s => keys.All(k => s[k]?.ToString() == row[k]!.ToString()));
            string prefer = req.Headers["Prefer"].ToString();
            if (existing == null) db.Saves.Add(row);
            else if (prefer.Contains("resolution=merge-duplicates"))
                foreach (var (k, v) in row.ToList()) existing[k] = v?.DeepClone();
            else if (!prefer.Contains("resolution=ignore-duplicates"))
                return Err(409, new { code = "23505", message = "duplicate key value violates unique constraint \"game_saves_pkey\"" });
            // The answer here is always 201 with no body, even when Prefer asks for
            // return=representation, which makes PostgREST send the written rows back.
            return Results.StatusCode(201);
        }));

        return app;
    }
}

record TokenRequest(string? Email, string? Password, string? RefreshToken);
record RegisterRequest(string? Email, string? Password, string? DisplayName, string? AgentCode);
record SpendRequest(int PMinutes, Guid PSessionId);
public record AccessToken(string UserId, DateTime ExpiresUtc);

public class Account
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Salt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Tier { get; set; } = "free";
    public int Xp { get; set; }
    public bool TrialClaimed { get; set; }
    public int TrialXpLeft { get; set; }
    public string? SubStatus { get; set; }
    public string? SubInterval { get; set; }
    public DateTime? SubPeriodEnd { get; set; }
    public HashSet<Guid> SpentSessions { get; set; } = [];
}

public class Db
{
    public Dictionary<string, Account> Accounts { get; set; } = [];
    public Dictionary<string, AccessToken> AccessTokens { get; set; } = [];
    public Dictionary<string, string> RefreshTokens { get; set; } = [];
    public List<JsonObject> Saves { get; set; } = [];
}
