// Stands in for the Mivatro cloud's account store: accounts, sessions (access/refresh tokens), each
// account's dictionary and the transcription sessions it served, all kept in memory for one run.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mivatro.CloudStandIn;

public sealed record CloudEntry(Guid Id, string Term, string Source, DateTimeOffset CreatedAt)
{
    public object ToJson() => new
    {
        id = Id,
        term = Term,
        source = Source,
        created_at = CreatedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)
    };
}

public sealed record CloudServedSession(DateTimeOffset At, double Seconds, int Words);

public sealed class CloudAccount(string id, string email, string provider)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public string Provider { get; set; } = provider;
    public DateTimeOffset LastLoginAt { get; set; }
    public List<CloudEntry> Entries { get; } = [];
    public List<CloudServedSession> Sessions { get; } = [];

    public object UserJson() => new
    {
        id = Id,
        email = Email,
        name = Email.Split('@')[0],
        avatar_url = (string?)null,
        locale = "en-US",
        timezone = "UTC",
        onboarding_completed_at = (DateTimeOffset?)null,
        last_login_at = LastLoginAt,
        auth_provider = Provider,
        email_verified = true
    };
}

public sealed class CloudState(TimeProvider time, TimeSpan accessLifetime, long freeQuotaSeconds)
{
    private readonly Dictionary<string, CloudAccount> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (CloudAccount Account, DateTimeOffset ExpiresAt)> _access = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (CloudAccount Account, string AccessToken)> _refresh = new(StringComparer.Ordinal);
    private readonly Dictionary<(string RefreshToken, string AttemptId), object> _rotations = [];

    public object Gate { get; } = new();
    public TimeProvider Time { get; } = time;
    public long FreeQuotaSeconds { get; } = freeQuotaSeconds;
    /// <summary>Events PostHog would have ingested, in arrival order.</summary>
    public List<JsonElement> AnalyticsEvents { get; } = [];

    /// <summary>Signs the e-mail in (creating its account once) and returns the callback session envelope.</summary>
    public object SignIn(string email, string provider)
    {
        lock (Gate)
        {
            if (!_accounts.TryGetValue(email, out var account))
                _accounts[email] = account = new CloudAccount(Guid.NewGuid().ToString("D"), email, provider);
            account.Provider = account.Provider == provider ? provider : "hybrid";
            account.LastLoginAt = Time.GetUtcNow();
            var (access, refresh) = IssueLocked(account);
            return new
            {
                login_state = "authenticated",
                access_token = access,
                refresh_token = refresh,
                expires_in = accessLifetime.TotalSeconds,
                user = account.UserJson()
            };
        }
    }

    /// <summary>The account of a live bearer token, or the error code a rejected one gets.</summary>
    public (CloudAccount? Account, string Code) Authenticate(string? authorization)
    {
        var token = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..].Trim() : "";
        lock (Gate)
        {
            if (!_access.TryGetValue(token, out var entry)) return (null, "invalid_token");
            return entry.ExpiresAt <= Time.GetUtcNow() ? (null, "token_expired") : (entry.Account, "");
        }
    }

    /// <summary>
    /// Rotates the refresh token. A repeat of the same attempt for an already rotated token gets the
    /// same answer; any other reuse of a rotated token is refused as token_reused.
    /// </summary>
    public (object? Response, string Code) Refresh(string refreshToken, string? attemptId)
    {
        lock (Gate)
        {
            if (attemptId is not null && _rotations.TryGetValue((refreshToken, attemptId), out var repeat)) return (repeat, "");
            if (!_refresh.Remove(refreshToken, out var entry))
                return (null, _rotations.Keys.Any(key => key.RefreshToken == refreshToken) ? "token_reused" : "invalid_token");
            _access.Remove(entry.AccessToken);
            var (access, refresh) = IssueLocked(entry.Account);
            object response = new { access_token = access, refresh_token = refresh, expires_in = accessLifetime.TotalSeconds };
            _rotations[(refreshToken, attemptId ?? "")] = response;
            return (response, "");
        }
    }

    /// <summary>Revokes the refresh token and its access token; an unknown token is already logged out.</summary>
    public void Logout(string refreshToken)
    {
        lock (Gate)
            if (_refresh.Remove(refreshToken, out var entry)) _access.Remove(entry.AccessToken);
    }

    /// <summary>Seconds of transcription served to the account in the current calendar month (UTC).</summary>
    public (long Used, DateTimeOffset Start, DateTimeOffset End) QuotaWindow(CloudAccount account)
    {
        var now = Time.GetUtcNow();
        var start = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        lock (Gate)
            return ((long)Math.Ceiling(account.Sessions.Where(s => s.At >= start).Sum(s => s.Seconds)), start, start.AddMonths(1));
    }

    public void RecordSession(CloudAccount account, double seconds, string transcript)
    {
        lock (Gate)
            account.Sessions.Add(new CloudServedSession(Time.GetUtcNow(), seconds,
                transcript.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length));
    }

    private (string Access, string Refresh) IssueLocked(CloudAccount account)
    {
        var access = NewToken();
        var refresh = NewToken();
        _access[access] = (account, Time.GetUtcNow() + accessLifetime);
        _refresh[refresh] = (account, access);
        return (access, refresh);
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string Base64Url(object value) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
