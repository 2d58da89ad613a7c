// Stands in for the Mivatro cloud service: the browser sign-in pages under the web base URI and the
// api/v1 endpoints under the API base URI (auth, dictionary, usage records, membership and billing).
// Sign-in and billing are not rebuilt: any e-mail signs in, every account is unpaid on the free quota,
// checkout and portal answer pages of this stand-in, and redeem codes are refused.
using System.Globalization;
using System.Text.Json;

namespace Mivatro.CloudStandIn;

public static class CloudStandInHost
{
    private static readonly char[] WordSeparators = [' ', '\t', '\r', '\n', ',', '.', '!', '?', ';', ':', '"', '(', ')'];

    /// <summary>
    /// Builds the stand-in on 127.0.0.1 at the port of the "port" setting (--port N; 0 takes a free
    /// port). Settings: AccessTokenSeconds (default 3600), FreeQuotaSeconds (default 1800).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var configuration = builder.Configuration;
        builder.WebHost.UseUrls($"http://127.0.0.1:{configuration["port"] ?? "5080"}");
        builder.Services.AddSingleton(new CloudState(
            TimeProvider.System,
            TimeSpan.FromSeconds(configuration.GetValue("AccessTokenSeconds", 3600)),
            configuration.GetValue("FreeQuotaSeconds", 1800L)));
        var app = builder.Build();
        var state = app.Services.GetRequiredService<CloudState>();
        app.UseWebSockets();

        app.MapGet("/login/{provider}/", (string provider, HttpRequest request) =>
            IsProvider(provider) ? Results.Content(LoginPage(provider), "text/html") : Results.NotFound());
        app.MapPost("/login/{provider}/", async (string provider, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string email = form["email"].ToString().Trim(), returnTo = request.Query["return_to"].ToString();
            if (!IsProvider(provider) || email.Length == 0 || returnTo.Length == 0) return Results.BadRequest();
            return Results.Redirect(WithQuery(returnTo, "session", CloudState.Base64Url(state.SignIn(email, provider))));
        });
        // The Google/Apple return page hands the session on to the app's callback deep link.
        app.MapGet("/login/app/success/", (HttpRequest request) =>
            Results.Redirect(WithQuery(request.Query["return_to"].ToString(), "session", request.Query["session"].ToString())));

        Api("GET", "/api/v1/auth/me", (account, _, _) => Results.Json(new { user = account.UserJson() }));
        app.MapPost("/api/v1/auth/refresh", async (HttpContext context) =>
        {
            var token = (await Body(context)).Text("refresh_token");
            var (response, code) = state.Refresh(token, context.Request.Headers["X-Mivatro-Refresh-Attempt-Id"].FirstOrDefault());
            if (response is null) return Error(401, code);
            context.Response.Headers["X-Mivatro-Refresh-Idempotency"] = "supported";
            return Results.Json(response);
        });
        app.MapPost("/api/v1/auth/logout", async (HttpContext context) =>
        {
            state.Logout((await Body(context)).Text("refresh_token"));
            return Results.Json(new { });
        });

        Api("GET", "/api/v1/dictionary/entries", (account, context, _) =>
        {
            var query = context.Request.Query;
            var source = query["source"].ToString();
            if (!int.TryParse(query["page"].ToString(), out var page) || page < 1 || !int.TryParse(query["page_size"].ToString(), out var size)
                || size is < 1 or > 100 || source is not ("manual" or "auto"))
                return Error(400, "invalid_request");
            lock (state.Gate)
            {
                var entries = account.Entries.Where(e => e.Source == source).OrderByDescending(e => e.CreatedAt).ToList();
                return Results.Json(new
                {
                    entries = entries.Skip((page - 1) * size).Take(size).Select(e => e.ToJson()),
                    total = entries.Count,
                    page,
                    page_size = size
                });
            }
        });
        Api("POST", "/api/v1/dictionary/entries", (account, _, body) =>
        {
            var term = body.Text("term").Trim();
            var source = body.Text("source");
            if (source is not ("manual" or "auto") || !IsTerm(term)) return Error(400, "invalid_request");
            lock (state.Gate)
            {
                if (account.Entries.Any(e => string.Equals(e.Term, term, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "dictionary_entry_already_exists");
                var entry = Add(account, term, source);
                return Results.Json(new { entry = entry.ToJson() }, statusCode: 201);
            }
        });
        Api("DELETE", "/api/v1/dictionary/entries/{id:guid}", (account, context, _) =>
        {
            var id = Guid.Parse((string)context.Request.RouteValues["id"]!);
            lock (state.Gate)
                return account.Entries.RemoveAll(e => e.Id == id) == 0 ? Error(404, "dictionary_entry_not_found") : Results.NoContent();
        });
        // Words of the corrected text that the transcript did not contain become auto entries.
        Api("POST", "/api/v1/dictionary/auto-hotwords", (account, _, body) =>
        {
            var heard = body.Text("transcript_text").Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            var corrections = body.Text("corrected_text").Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Where(word => !heard.Contains(word) && IsTerm(word)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var created = new List<object>();
            var duplicates = new List<string>();
            lock (state.Gate)
                foreach (var word in corrections)
                {
                    if (account.Entries.Any(e => string.Equals(e.Term, word, StringComparison.OrdinalIgnoreCase))) duplicates.Add(word);
                    else created.Add(Add(account, word, "auto").ToJson());
                }
            return Results.Json(new { matched = corrections.Count > 0, created_entries = created, duplicate_terms = duplicates });
        });

        Api("GET", "/api/v1/usage/records", (account, context, _) =>
        {
            var query = context.Request.Query;
            if (!DateOnly.TryParseExact(query["from"].ToString(), "yyyy-MM-dd", out var from)
                || !DateOnly.TryParseExact(query["to"].ToString(), "yyyy-MM-dd", out var to))
                return Error(400, "invalid_request");
            List<CloudServedSession> sessions;
            lock (state.Gate)
                sessions = account.Sessions.Where(s => DateOnly.FromDateTime(s.At.UtcDateTime) is var day && day >= from && day <= to).ToList();
            double seconds = sessions.Sum(s => s.Seconds), words = sessions.Sum(s => s.Words);
            return Results.Json(new
            {
                from = query["from"].ToString(),
                to = query["to"].ToString(),
                summary = new
                {
                    total_duration_seconds = seconds,
                    total_words = (long)words,
                    // Against typing at 40 words a minute.
                    time_saved_seconds = Math.Max(0, words / 40 * 60 - seconds),
                    average_dictation_wpm = seconds > 0 ? words / (seconds / 60) : 0
                },
                records = sessions.GroupBy(s => s.At.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    .OrderBy(g => g.Key).Select(g => new { date = g.Key, usage_count = (long)g.Count() })
            });
        });

        Api("GET", "/api/v1/membership", (account, _, _) =>
        {
            var (used, start, end) = state.QuotaWindow(account);
            return Results.Json(new
            {
                membership = new
                {
                    tier = "free",
                    source_kind = "free",
                    plan_code = (string?)null,
                    ends_at = (DateTimeOffset?)null,
                    quota = new
                    {
                        unlimited = false,
                        limit_seconds = state.FreeQuotaSeconds,
                        used_seconds = used,
                        remaining_seconds = Math.Max(0, state.FreeQuotaSeconds - used),
                        window_start = start,
                        window_end = end
                    },
                    features = new { rewrite_styles = Array.Empty<string>(), priority_support = false, early_access = false },
                    subscription = (object?)null
                }
            });
        });
        app.MapGet("/api/v1/billing/subscriptions/stripe/prices", () => Results.Json(new
        {
            prices = new[]
            {
                new { plan_price_id = "standin_pro_monthly", code = "pro_monthly", currency = "usd", unit_amount = 0L, interval_unit = "month", interval_count = 1 },
                new { plan_price_id = "standin_pro_yearly", code = "pro_yearly", currency = "usd", unit_amount = 0L, interval_unit = "year", interval_count = 1 }
            }
        }));
        Api("POST", "/api/v1/billing/subscriptions/stripe/checkout-session", (_, context, body) =>
            body.Text("plan_price_id") is "standin_pro_monthly" or "standin_pro_yearly"
                ? Results.Json(new { checkout_url = Page(context, "billing/checkout/") })
                : Error(404, "plan_not_found"));
        Api("POST", "/api/v1/billing/subscriptions/stripe/portal-session", (_, context, _) =>
            Results.Json(new { portal_url = Page(context, "billing/portal/") }));
        Api("GET", "/api/v1/referrals/me", (account, context, _) =>
            Results.Json(new { invite_url = Page(context, "invite/" + account.Id) }));
        Api("POST", "/api/v1/redeem-codes/redeem", (_, _, _) => Error(422, "redeem_code_invalid"));
        foreach (var page in new[] { "/billing/{**rest}", "/invite/{**rest}" })
            app.MapGet(page, () => Results.Content(
                "<!doctype html><title>Mivatro stand-in</title><p>Billing is not part of the cloud stand-in; every account stays on the free plan.</p>", "text/html"));

        app.Map("/api/v1/transcription/ws", (HttpContext context) => TranscriptionStandIn.HandleAsync(context, state));
        ThirdPartyStandIns.Map(app, state);
        return app;

        // A bearer-authorised api/v1 endpoint; POST bodies are read as JSON before the handler runs.
        void Api(string method, string pattern, Func<CloudAccount, HttpContext, JsonElement, IResult> handler) =>
            app.MapMethods(pattern, [method], async (HttpContext context) =>
                state.Authenticate(context.Request.Headers.Authorization) is var (account, code) && account is not null
                    ? handler(account, context, method == "POST" ? await Body(context) : default)
                    : Error(401, code));

        CloudEntry Add(CloudAccount account, string term, string source)
        {
            var entry = new CloudEntry(Guid.NewGuid(), term, source, state.Time.GetUtcNow());
            account.Entries.Add(entry);
            return entry;
        }
    }

    public static IResult Error(int status, string code) =>
        Results.Json(new { error = new { code, message = code } }, statusCode: status);

    public static async Task<JsonElement> Body(HttpContext context)
    {
        try { return await context.Request.ReadFromJsonAsync<JsonElement>(); }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { return default; }
    }

    public static string Text(this JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";

    private static bool IsProvider(string provider) => provider is "email" or "google" or "apple";

    private static bool IsTerm(string term) => term.Length is > 0 and <= 300 && term.IndexOfAny(['\0', '\r', '\n']) < 0;

    private static string WithQuery(string uri, string name, string value) =>
        uri + (uri.Contains('?') ? "&" : "?") + name + "=" + Uri.EscapeDataString(value);

    private static string Page(HttpContext context, string path) =>
        $"{context.Request.Scheme}://{context.Request.Host}/{path}";

    // The form posts back to the same address, so return_to stays in the query.
    private static string LoginPage(string provider) => $"""
        <!doctype html><title>Mivatro stand-in sign-in</title>
        <form method="post"><p>Sign in with {provider} (cloud stand-in: any e-mail signs in, nothing is checked).</p>
        <label>E-mail <input name="email" type="email" required></label> <button>Sign in</button></form>
        """;
}
