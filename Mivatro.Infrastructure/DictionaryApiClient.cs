/*
 * Wraps a remote dictionary API over HTTP for listing, searching, creating, replacing and deleting
 * terms, and for submitting automatic hotword corrections and undoing the entries they create.
 * Every call is tied to the authenticated account read at its start, and that binding is checked
 * again after each network step, so a sign-out or account switch mid-call throws instead of
 * applying stale results. Entries seen in list, search or create responses are recorded in a
 * shared in-memory map keyed by id. Update and delete accept only ids in that map that belong to
 * the current account. All mutating calls run one at a time behind a single gate, and successful
 * changes are announced through an optional change publisher.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Implements four service interfaces over one HttpClient, so the entry map and the mutation gate
/// are shared by all of them.
/// </summary>
public sealed class DictionaryApiClient : IDictionaryService, IAutomaticDictionaryService,
    IDictionaryLearningSubmissionService, IDictionaryReceiptDeletionService
{
    /// <summary>
    /// Upper bound for a caller's page size and the page size the search scan requests from the
    /// server.
    /// </summary>
    private const int MaximumPageSize = 100;
    /// <summary>
    /// Most pages the search scan fetches before it gives up with dictionary_projection_too_large.
    /// </summary>
    private const int MaximumPages = 100;
    /// <summary>
    /// Caps the server-reported total, the search match count and the page number ParsePage
    /// accepts.
    /// </summary>
    private const int MaximumSearchEntries = 10_000;
    /// <summary>
    /// Web defaults only shape reading and writing. Every wire name is pinned by a JsonPropertyName
    /// attribute on the records below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly IAuthenticationSessionService _authentication;
    /// <summary>
    /// Called once for each request built, so a change of UI language shows up on the next request.
    /// </summary>
    private readonly Func<string> _acceptLanguageProvider;
    /// <summary>
    /// When null, mutations still happen but no change notifications are published.
    /// </summary>
    private readonly DictionaryChanges? _changes;
    /// <summary>
    /// Maps an entry id to the source it had and the account binding under which it was seen.
    /// UpdateAsync and DeleteAsync refuse ids missing from it as stale_entry, and
    /// DeleteCreatedEntryAsync reports them as Unavailable.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, EntryProjection> _entryProjections = new();
    /// <summary>
    /// Binary gate that keeps create, update, delete, submit and undo from overlapping. Reads do
    /// not take it.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);

    public DictionaryApiClient(
        HttpClient httpClient,
        IAuthenticationSessionService authentication,
        Func<string> acceptLanguageProvider,
        DictionaryChanges? changes = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _acceptLanguageProvider = acceptLanguageProvider ?? throw new ArgumentNullException(nameof(acceptLanguageProvider));
        _changes = changes;
    }

    public async Task<DictionaryPage> GetPageAsync(DictionaryEntrySource source, string? query, int pageSize,
        string? cursor, CancellationToken cancellationToken)
    {
        var account = GetAccount();
        // Out-of-range sizes are clamped, not rejected. For example, 0 becomes 1 and 500 becomes
        // 100.
        pageSize = Math.Clamp(pageSize, 1, MaximumPageSize);
        // A whitespace-only query counts as no query. A cursor is a page number in the plain path
        // but an offset into the filtered matches in the search path, so cursors from one path are
        // not valid in the other.
        var normalizedQuery = query?.Trim();
        if (!string.IsNullOrEmpty(normalizedQuery))
            return await SearchAsync(source, normalizedQuery, pageSize, cursor, account, cancellationToken)
                .ConfigureAwait(false);

        var page = ParsePage(cursor);
        var payload = await SendGetAsync(source, page, pageSize, account, cancellationToken).ConfigureAwait(false);
        var entries = ValidateEntries(payload.Entries, source);
        // Checked before storing, so a response that arrives after an account change never adds
        // entries to the map.
        EnsureCurrentAccount(account);
        StoreEntries(entries, account);
        var total = ValidateTotal(payload.Total);
        // The next cursor is the next page number until the last page is reached. With total 250
        // and pageSize 100 there are ceil(2.5) = 3 pages, so page 2 yields "3" and page 3 yields
        // null. When total is 0, Math.Max makes page 1 the last page. An empty page also ends
        // paging.
        var next = entries.Count == 0 || page >= Math.Max(1, (int)Math.Ceiling(total / (double)pageSize))
            ? null
            : (page + 1).ToString(CultureInfo.InvariantCulture);
        return new DictionaryPage(entries, total, next);
    }

    /// <summary>
    /// Manual entries only. Automatic entries arrive through SubmitAsync.
    /// </summary>
    public async Task<DictionaryOperationResult> AddAsync(string term, CancellationToken cancellationToken)
    {
        var normalized = NormalizeTerm(term);
        return await CreateAsync(normalized, DictionaryEntrySource.Manual, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DictionaryOperationResult> UpdateAsync(Guid entryId, string term,
        CancellationToken cancellationToken)
    {
        // Replaces the term by creating a new entry with the old entry's source and then deleting
        // the old id, so the entry gets a new id.
        if (entryId == Guid.Empty) return DictionaryOperationResult.Failure("invalid_request");
        var normalized = NormalizeTerm(term);
        var account = GetAccount();
        // Quick rejection before waiting on the gate. It is repeated inside the gate because
        // another mutation may remove the entry while this call waits.
        if (!_entryProjections.TryGetValue(entryId, out var existing) || !MatchesAccount(existing.Account, account))
            return DictionaryOperationResult.Failure("stale_entry");

        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureCurrentAccount(account);
            if (!_entryProjections.TryGetValue(entryId, out existing) || !MatchesAccount(existing.Account, account))
                return DictionaryOperationResult.Failure("stale_entry");

            var replacement =
                await CreateCoreAsync(normalized, existing.Source, account, cancellationToken).ConfigureAwait(false);
            // If creation fails, for example as duplicate, the old entry is left untouched.
            if (!replacement.Succeeded) return replacement;
            // If this delete fails, the new entry has already been created and stored, yet the
            // caller gets replacement_delete_failed.
            var deletion = await DeleteCoreAsync(entryId, account, cancellationToken).ConfigureAwait(false);
            return deletion.Succeeded
                ? DictionaryOperationResult.Success()
                : DictionaryOperationResult.Failure("replacement_delete_failed");
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    public async Task<DictionaryOperationResult> DeleteAsync(Guid entryId, CancellationToken cancellationToken)
    {
        if (entryId == Guid.Empty) return DictionaryOperationResult.Failure("invalid_request");
        var account = GetAccount();
        // Same two-stage check as UpdateAsync: a fast check outside the gate, then a recheck once
        // the gate is held.
        if (!_entryProjections.TryGetValue(entryId, out var existing) || !MatchesAccount(existing.Account, account))
            return DictionaryOperationResult.Failure("stale_entry");

        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureCurrentAccount(account);
            if (!_entryProjections.TryGetValue(entryId, out existing) || !MatchesAccount(existing.Account, account))
                return DictionaryOperationResult.Failure("stale_entry");
            return await DeleteCoreAsync(entryId, account, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Overload without a dispatch ticket, so there is no extra preparation token.
    /// </summary>
    public Task<DictionaryAutomaticResult> SubmitAsync(AuthenticationAccountBinding account, string originalText,
        string correctedText, CancellationToken cancellationToken)
    {
        return SubmitCoreAsync(account, originalText, correctedText, null, cancellationToken);
    }

    /// <summary>
    /// Undoes one entry created by automatic submission. Entries not in the map, held for another
    /// account, or with manual source report Unavailable without any request being sent.
    /// </summary>
    public async Task<DictionaryUndoStatus> DeleteCreatedEntryAsync(AuthenticationAccountBinding account, Guid id,
        CancellationToken cancellationToken)
    {
        // The wait, the send and the body read all stop on either the caller's token or the end of
        // the account's lifetime.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
            account.LifetimeCancellation);
        await _mutationGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            EnsureCurrentAccount(account);
            if (!_entryProjections.TryGetValue(id, out var existing) ||
                !MatchesAccount(existing.Account, account) ||
                existing.Source != DictionaryEntrySource.Auto)
                return DictionaryUndoStatus.Unavailable;
            using var request = CreateRequest(HttpMethod.Delete, $"api/v1/dictionary/entries/{id:D}", null);
            using var response = await SendMutationAsync(request, account, lifetime.Token).ConfigureAwait(false);
            // A 404 counts as AlreadyMissing only when the body carries
            // dictionary_entry_not_found. Any other 404, or any other non-success status, is
            // Failed.
            var result = response.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent
                ? DictionaryUndoStatus.Complete
                : response.StatusCode == HttpStatusCode.NotFound &&
                  (await ReadJsonAsync<DictionaryErrorResponse>(response, lifetime.Token).ConfigureAwait(false))?.Error
                  ?.Code == "dictionary_entry_not_found"
                    ? DictionaryUndoStatus.AlreadyMissing
                    : DictionaryUndoStatus.Failed;
            // Throws if the account changed while the request was in flight, so the map and
            // publisher are not touched for the old account.
            EnsureCurrentAccount(account);
            // Both Complete and AlreadyMissing drop the map entry and publish a removal, because
            // either way the entry no longer exists on the server.
            if (result is DictionaryUndoStatus.Complete or DictionaryUndoStatus.AlreadyMissing)
            {
                _entryProjections.TryRemove(id, out _);
                _changes?.Publish(account, DictionaryEntrySource.Auto, [], [id]);
            }

            return result;
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    public Task<DictionaryAutomaticResult> SubmitAsync(
        AuthenticationAccountBinding account,
        string originalText,
        string correctedText,
        DictionarySubmissionTicket? dispatch,
        CancellationToken requestLifetime)
    {
        return SubmitCoreAsync(account, originalText, correctedText, dispatch, requestLifetime);
    }

    /// <summary>
    /// Posts original and corrected text, validates the server's report of matched, created and
    /// duplicate terms, then records and announces the created entries.
    /// </summary>
    private async Task<DictionaryAutomaticResult> SubmitCoreAsync(
        AuthenticationAccountBinding account,
        string originalText,
        string correctedText,
        DictionarySubmissionTicket? dispatch,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);
        var currentAccount = GetAccount();
        // Unlike EnsureCurrentAccount, this check does not look at whether the lifetime token is
        // already cancelled. A cancelled lifetime instead cancels the gate wait below.
        if (!string.Equals(currentAccount.UserId, account.UserId, StringComparison.Ordinal) ||
            currentAccount.AccountEpoch != account.AccountEpoch ||
            currentAccount.LifetimeCancellation != account.LifetimeCancellation)
            throw new AuthenticationSessionUnavailableException();
        // Checked after the account check, so a stale account takes precedence over a null text.
        if (originalText == null || correctedText == null)
            throw new DictionaryApiException("invalid_request", false);

        // Only the gate wait and the request preparation use this linked token. The send itself is
        // given the caller's token and the ticket.
        using var preparation = CancellationTokenSource.CreateLinkedTokenSource(
             cancellationToken,
             account.LifetimeCancellation,
             dispatch?.PreparationCancellation ?? CancellationToken.None);
        await _mutationGate.WaitAsync(preparation.Token).ConfigureAwait(false);
        try
        {
            using var request = CreateRequest(
                HttpMethod.Post,
                "api/v1/dictionary/auto-hotwords",
                new DictionaryAutomaticRequest(originalText, correctedText));
            // No authentication retry budget is passed for submissions.
            using var response = await SendAuthenticatedAsync(
                request,
                account,
                cancellationToken,
                dispatch,
                authenticationBudget: null).ConfigureAwait(false);
            // The error is marked retryable only for 5xx and 408 (RequestTimeout) statuses.
            if (!response.IsSuccessStatusCode)
                throw new DictionaryApiException(
                    await MapErrorAsync(response, cancellationToken).ConfigureAwait(false),
                    (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout);

            var payload = await ReadJsonAsync<DictionaryAutomaticResponse>(response, cancellationToken)
                .ConfigureAwait(false);
            // Rejects a missing field, and any response that reports no match but still lists
            // created or duplicate terms.
            if (payload is null ||
                payload.Matched is null ||
                payload.CreatedEntries is null ||
                payload.DuplicateTerms is null ||
                (!payload.Matched.Value &&
                 (payload.CreatedEntries.Count > 0 || payload.DuplicateTerms.Count > 0)))
                throw new DictionaryApiException("invalid_response", true);
            EnsureCurrentAccount(account);

            var createdIds = new HashSet<Guid>();
            // Case-insensitive, so "Foo" and "foo" in the same response count as a repeat and are
            // rejected as invalid_response.
            var duplicateTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var duplicateTerm in payload.DuplicateTerms)
            {
                if (!IsValidResponseTerm(duplicateTerm) || !duplicateTerms.Add(duplicateTerm))
                    throw new DictionaryApiException("invalid_response", true);
            }

            var createdEntries = new List<DictionaryAutomaticEntry>(payload.CreatedEntries.Count);
            var mappedEntries = new List<DictionaryEntry>(payload.CreatedEntries.Count);
            // Each created entry must map cleanly, have auto source and carry an id not seen
            // earlier in the same response.
            foreach (var raw in payload.CreatedEntries)
            {
                if (raw is null ||
                    !TryMapEntry(raw, out var entry) ||
                    entry is null ||
                    entry.Source != DictionaryEntrySource.Auto ||
                    !createdIds.Add(entry.Id))
                    throw new DictionaryApiException("invalid_response", true);
                mappedEntries.Add(entry);
                createdEntries.Add(new DictionaryAutomaticEntry(
                    entry.Id,
                    entry.Term,
                    entry.Source,
                    entry.CreatedAt));
            }

            // Every entry is validated before any is stored, so a bad response leaves the map
            // unchanged.
            EnsureCurrentAccount(account);
            StoreEntries(mappedEntries, account);
            // Nothing is published when no entries were created.
            if (createdEntries.Count > 0)
                _changes?.Publish(
                    account,
                    DictionaryEntrySource.Auto,
                    [.. createdEntries.Select(entry => entry.Id)],
                    []);
            // Duplicate terms are returned as the server sent them, once they have passed
            // validation.
            return new DictionaryAutomaticResult(
                payload.Matched.Value,
                createdEntries,
                payload.DuplicateTerms);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Fetches the account's entries of one source, up to 100 pages of 100, filters them locally by
    /// a culture-aware, case-insensitive substring match, and pages the matches by offset. Every
    /// fetched entry is stored in the map, whether or not it matches.
    /// </summary>
    private async Task<DictionaryPage> SearchAsync(DictionaryEntrySource source, string query, int pageSize,
        string? cursor, AuthenticationAccountBinding account, CancellationToken cancellationToken)
    {
        var all = new List<DictionaryEntry>();
        var page = 1;
        for (; page <= MaximumPages && all.Count < MaximumSearchEntries; page++)
        {
            var payload = await SendGetAsync(source, page, MaximumPageSize, account, cancellationToken)
                .ConfigureAwait(false);
            var total = ValidateTotal(payload.Total);
            var entries = ValidateEntries(payload.Entries, source);
            EnsureCurrentAccount(account);
            foreach (var entry in entries)
            {
                StoreEntry(entry, account);
                if (entry.Term.Contains(query, StringComparison.CurrentCultureIgnoreCase)) all.Add(entry);
            }

            // Stops at an empty page or once the page count implied by the latest total is
            // reached. A total of 230 gives 3 pages, so the loop breaks after page 3.
            if (entries.Count == 0 || page >= Math.Max(1, (int)Math.Ceiling(total / (double)MaximumPageSize))) break;
        }

        // Fails when all 100 pages were read without reaching the last page, which leaves page at
        // 101, or when matches exceed 10,000.
        if (page > MaximumPages || all.Count > MaximumSearchEntries)
            throw new DictionaryApiException("dictionary_projection_too_large", false);
        var offset = ParseOffset(cursor);
        var pageEntries = all.Skip(offset).Take(pageSize).ToArray();
        // With 45 matches, offset 20 and pageSize 20, this returns 20 entries and next "40".
        // Offset 40 returns 5 entries and next null. An offset past the end gives an empty page
        // and a null cursor.
        var next = offset + pageEntries.Length < all.Count
            ? (offset + pageEntries.Length).ToString(CultureInfo.InvariantCulture)
            : null;
        return new DictionaryPage(pageEntries, all.Count, next);
    }

    /// <summary>
    /// Gated entry point for a plain create. The account is read before waiting and checked again
    /// once the gate is held.
    /// </summary>
    private async Task<DictionaryOperationResult> CreateAsync(string term, DictionaryEntrySource source,
        CancellationToken cancellationToken)
    {
        var account = GetAccount();
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureCurrentAccount(account);
            return await CreateCoreAsync(term, source, account, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Expects the caller to hold the mutation gate.
    /// </summary>
    private async Task<DictionaryOperationResult> CreateCoreAsync(string term, DictionaryEntrySource source,
        AuthenticationAccountBinding account, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/v1/dictionary/entries",
            new DictionaryCreateRequest(term, SourceValue(source)));
        using var response = await SendMutationAsync(request, account, cancellationToken).ConfigureAwait(false);
        // A 409 (Conflict) maps straight to duplicate without reading the body.
        if (response.StatusCode == HttpStatusCode.Conflict)
            return DictionaryOperationResult.Failure("duplicate");
        // Only 201 (Created) counts as success. Any other status, including 200, goes through
        // MapErrorAsync.
        if (response.StatusCode != HttpStatusCode.Created)
            return DictionaryOperationResult.Failure(await MapErrorAsync(response, cancellationToken)
                .ConfigureAwait(false));
        var payload = await ReadJsonAsync<DictionaryEntryResponse>(response, cancellationToken).ConfigureAwait(false);
        // The returned entry must map cleanly and carry the source that was requested.
        if (payload?.Entry is null || !TryMapEntry(payload.Entry, out var entry) || entry is null ||
            entry.Source != source)
            return DictionaryOperationResult.Failure("invalid_response");
        EnsureCurrentAccount(account);
        StoreEntry(entry, account);
        _changes?.Publish(account, source, [entry.Id], []);
        return DictionaryOperationResult.Success();
    }

    /// <summary>
    /// Expects the caller to hold the mutation gate. It publishes only when the id was still in the
    /// map, using the source stored there.
    /// </summary>
    private async Task<DictionaryOperationResult> DeleteCoreAsync(Guid entryId, AuthenticationAccountBinding account,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/v1/dictionary/entries/{entryId:D}", null);
        using var response = await SendMutationAsync(request, account, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent)
        {
            EnsureCurrentAccount(account);
            if (_entryProjections.TryRemove(entryId, out var removed))
                _changes?.Publish(account, removed.Source, [], [entryId]);
            return DictionaryOperationResult.Success();
        }

        return DictionaryOperationResult.Failure(await MapErrorAsync(response, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Fetches one list page, allowing at most two attempts. The same retry budget object is passed
    /// to both attempts.
    /// </summary>
    private async Task<DictionaryListResponse> SendGetAsync(DictionaryEntrySource source, int page, int pageSize,
        AuthenticationAccountBinding account, CancellationToken cancellationToken)
    {
        var authenticationBudget = new AuthenticationRetryBudget();
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = CreateRequest(HttpMethod.Get,
                $"api/v1/dictionary/entries?page={page}&page_size={pageSize}&source={SourceValue(source)}", null);
            using var response = await SendAuthenticatedAsync(
                    request,
                    account,
                    cancellationToken,
                    null,
                    authenticationBudget)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var payload = await ReadJsonAsync<DictionaryListResponse>(response, cancellationToken)
                    .ConfigureAwait(false);
                // The server must echo back the requested page and page size. A mismatch is
                // invalid_response.
                if (payload is null || payload.Page != page || payload.PageSize != pageSize)
                    throw new DictionaryApiException("invalid_response", false);
                EnsureCurrentAccount(account);
                return payload;
            }

            // Only 408, 429 and 5xx statuses are retried, once, after 150 ms. All other errors,
            // and a second failure, throw a non-retryable DictionaryApiException.
            if (!IsTransientGet(response.StatusCode) || attempt == 1)
                throw new DictionaryApiException(
                    await MapErrorAsync(response, cancellationToken).ConfigureAwait(false), false);
            await Task.Delay(TimeSpan.FromMilliseconds(150), cancellationToken).ConfigureAwait(false);
        }

        throw new DictionaryApiException("request_failed", false);
    }

    /// <summary>
    /// Mutations are sent without a dispatch ticket and without a retry budget.
    /// </summary>
    private async Task<HttpResponseMessage> SendMutationAsync(HttpRequestMessage request,
        AuthenticationAccountBinding account, CancellationToken cancellationToken)
    {
        return await SendAuthenticatedAsync(request, account, cancellationToken, null, null).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAuthenticatedAsync(
        HttpRequestMessage request,
        AuthenticationAccountBinding expectedAccount,
        CancellationToken cancellationToken,
        DictionarySubmissionTicket? dispatch = null,
        AuthenticationRetryBudget? authenticationBudget = null)
    {
        // Stops the body buffering below on the caller's token, the end of the account lifetime or
        // the ticket's preparation token.
        using var preparation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            expectedAccount.LifetimeCancellation,
            dispatch?.PreparationCancellation ?? CancellationToken.None);
        // The body is buffered once as bytes, along with its content type. The factory below can
        // then build a fresh message with identical content whenever the helper asks for one,
        // since the original message object is not handed over.
        var body = request.Content is null
            ? null
            : await request.Content.ReadAsByteArrayAsync(preparation.Token).ConfigureAwait(false);
        var contentType = request.Content?.Headers.ContentType?.ToString();
        return await AuthenticatedHttpRequest.SendAsync(
            _httpClient,
            _authentication,
            expectedAccount,
            () =>
            {
                // Rebuilt through CreateRequest, so the standard headers, including a freshly read
                // Accept-Language, are added again. The body is passed as null here and attached
                // afterwards from the buffered bytes.
                var replacement = CreateRequest(request.Method, request.RequestUri!.OriginalString, null);
                if (body is not null)
                {
                    replacement.Content = new ByteArrayContent(body);
                    if (contentType is not null)
                        replacement.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }

                return replacement;
            },
            cancellationToken,
            dispatch,
            authenticationBudget).ConfigureAwait(false);
    }

    /// <summary>
    /// Paths are relative, so they resolve against the HttpClient's base address.
    /// DictionaryAutomaticRequest bodies go through the hand-written encoder, and every other body
    /// goes through JsonContent with JsonOptions.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.TryAddWithoutValidation("Accept-Language", _acceptLanguageProvider());
        request.Headers.TryAddWithoutValidation("X-Client-Platform", "windows");
        if (body is not null)
            request.Content = body is DictionaryAutomaticRequest automaticRequest
                ? CreateAutomaticContent(automaticRequest)
                : JsonContent.Create(body, options: JsonOptions);
        return request;
    }

    private static HttpContent CreateAutomaticContent(DictionaryAutomaticRequest request)
    {
        static void AppendString(System.Text.StringBuilder output, string value)
        {
            output.Append('"');
            foreach (var character in value)
            {
                if (character is '"' or '\\') output.Append('\\').Append(character);
                else if (character is < ' ' or >= '\u007f')
                    output.Append("\\u").Append(((int)character).ToString(
                        "X4",
                        CultureInfo.InvariantCulture));
                else output.Append(character);
            }

            output.Append('"');
        }

        var payload = new System.Text.StringBuilder();
        payload.Append(@"{""transcript_text"":");
        AppendString(payload, request.TranscriptText);
        payload.Append(@",""corrected_text"":");
        AppendString(payload, request.CorrectedText);
        payload.Append('}');
        return new StringContent(payload.ToString(), System.Text.Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Throws AuthenticationSessionUnavailableException when nobody is signed in.
    /// </summary>
    private AuthenticationAccountBinding GetAccount()
    {
        return _authentication.CurrentAccount.AuthenticatedAccount ??
               throw new AuthenticationSessionUnavailableException();
    }

    /// <summary>
    /// False as soon as the expected binding's lifetime token is cancelled, even if the session
    /// still reports the same account.
    /// </summary>
    private bool MatchesCurrentAccount(AuthenticationAccountBinding expectedAccount)
    {
        return !expectedAccount.LifetimeCancellation.IsCancellationRequested
            && _authentication.CurrentAccount.AuthenticatedAccount is { } currentAccount
            && MatchesAccount(currentAccount, expectedAccount);
    }

    private void EnsureCurrentAccount(AuthenticationAccountBinding expectedAccount)
    {
        if (!MatchesCurrentAccount(expectedAccount))
            throw new AuthenticationSessionUnavailableException();
    }

    private void StoreEntries(IReadOnlyList<DictionaryEntry> entries, AuthenticationAccountBinding account)
    {
        foreach (var entry in entries) StoreEntry(entry, account);
    }

    /// <summary>
    /// Overwrites any earlier record for the same id, so the most recent listing decides its source
    /// and account.
    /// </summary>
    private void StoreEntry(DictionaryEntry entry, AuthenticationAccountBinding account)
    {
        _entryProjections[entry.Id] = new EntryProjection(entry.Source, account);
    }

    /// <summary>
    /// Bindings match only when the user id (ordinal), the epoch and the lifetime token are all
    /// equal. The same user signing in again with a new epoch or token therefore counts as a
    /// different account.
    /// </summary>
    private static bool MatchesAccount(AuthenticationAccountBinding left, AuthenticationAccountBinding right)
    {
        return string.Equals(left.UserId, right.UserId, StringComparison.Ordinal)
               && left.AccountEpoch == right.AccountEpoch
               && left.LifetimeCancellation == right.LifetimeCancellation;
    }

    /// <summary>
    /// Trims the term and allows at most 300 characters. Null or whitespace-only input throws from
    /// ThrowIfNullOrWhiteSpace before the length check.
    /// </summary>
    private static string NormalizeTerm(string term)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(term);
        var normalized = term.Trim();
        if (normalized.Length == 0 || normalized.Length > 300)
            throw new ArgumentException("The dictionary term is invalid.", nameof(term));
        return normalized;
    }

    private static int ParsePage(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor)) return 1;
        // NumberStyles.None rejects signs, spaces and separators, so "+2" or " 2" is an invalid
        // cursor. Valid pages run from 1 to 10,000.
        if (!int.TryParse(cursor, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var page) ||
            page is < 1 or > MaximumSearchEntries)
            throw new DictionaryApiException("invalid_cursor", false);
        return page;
    }

    /// <summary>
    /// No upper bound is enforced. A large offset simply gives an empty page.
    /// </summary>
    private static int ParseOffset(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor)) return 0;
        if (!int.TryParse(cursor, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var offset) ||
            offset < 0)
            throw new DictionaryApiException("invalid_cursor", false);
        return offset;
    }

    /// <summary>
    /// The total must lie between 0 and 10,000.
    /// </summary>
    private static int ValidateTotal(int total)
    {
        if (total is < 0 or > MaximumSearchEntries)
            throw new DictionaryApiException("invalid_response", false);
        return total;
    }

    /// <summary>
    /// Every entry must map cleanly, have the requested source and carry an id unique within the
    /// page. Any violation rejects the whole page as invalid_response, not just the bad entry.
    /// </summary>
    private static IReadOnlyList<DictionaryEntry> ValidateEntries(IReadOnlyList<DictionaryEntryDto>? raw,
        DictionaryEntrySource requestedSource)
    {
        if (raw is null)
            throw new DictionaryApiException("invalid_response", false);
        var entries = new List<DictionaryEntry>(raw.Count);
        foreach (var item in raw)
        {
            if (!TryMapEntry(item, out var entry) || entry is null || entry.Source != requestedSource ||
                entries.Any(existing => existing.Id == entry.Id))
                throw new DictionaryApiException("invalid_response", false);
            entries.Add(entry);
        }

        return entries;
    }

    /// <summary>
    /// Fails on an empty id, an invalid term, a timestamp that does not parse, or a source other
    /// than the exact lowercase strings manual and auto.
    /// </summary>
    private static bool TryMapEntry(DictionaryEntryDto item, out DictionaryEntry? entry)
    {
        entry = null;
        if (item.Id == Guid.Empty || !IsValidResponseTerm(item.Term) ||
            !TryParseUtcTimestamp(item.CreatedAt, out var timestamp))
            return false;
        var source = item.Source switch
        {
            "manual" => DictionaryEntrySource.Manual,
            "auto" => DictionaryEntrySource.Auto,
            _ => (DictionaryEntrySource?)null
        };
        if (source is null)
            return false;
        entry = new DictionaryEntry(item.Id, item.Term, source.Value, timestamp.ToUniversalTime());
        return true;
    }

    /// <summary>
    /// Accepts only terms that are already trimmed, at most 300 characters long, and free of NUL,
    /// CR and LF. The 300 limit is the same one NormalizeTerm applies to input.
    /// </summary>
    private static bool IsValidResponseTerm(string? term)
    {
        return !string.IsNullOrWhiteSpace(term)
               && term == term.Trim()
               && term.Length <= 300
               && !term.Contains('\0')
               && !term.Contains('\r')
               && !term.Contains('\n');
    }

    /// <summary>
    /// Accepts only a UTC instant with a literal Z suffix and whole seconds, optionally followed by
    /// up to seven fractional digits. Offsets such as +01:00 and date-only values are rejected.
    /// </summary>
    private static bool TryParseUtcTimestamp(string? value, out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        return DateTimeOffset.TryParseExact(
            value,
            [
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"
            ],
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out timestamp);
    }

    /// <summary>
    /// Converts the automatic-entry shape to the list-entry shape, so both go through the same
    /// mapping rules.
    /// </summary>
    private static bool TryMapEntry(DictionaryAutomaticEntryDto item, out DictionaryEntry? entry)
    {
        return TryMapEntry(
            new DictionaryEntryDto(item.Id, item.Term, item.Source, item.CreatedAt),
            out entry);
    }

    /// <summary>
    /// Inverse of the source mapping in TryMapEntry. Any other enum value throws.
    /// </summary>
    private static string SourceValue(DictionaryEntrySource source)
    {
        return source switch
        {
            DictionaryEntrySource.Auto => "auto",
            DictionaryEntrySource.Manual => "manual",
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
    }

    private static bool IsTransientGet(HttpStatusCode statusCode)
    {
        return statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests ||
               (int)statusCode >= 500;
    }

    /// <summary>
    /// Prefers the server's error code. Known codes are translated to local names, and any other
    /// non-blank code passes through unchanged. When the body is not valid JSON, or carries no
    /// code, the HTTP status decides, for example 429 becomes rate_limited.
    /// </summary>
    private static async Task<string> MapErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var payload = await ReadJsonAsync<DictionaryErrorResponse>(response, cancellationToken)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(payload?.Error?.Code))
                return payload.Error.Code switch
                {
                    "dictionary_entry_already_exists" => "duplicate",
                    "dictionary_entry_not_found" => "not_found",
                    "invalid_request" => "invalid_request",
                    "unauthorized" or "invalid_token" or "token_expired" => "authentication_required",
                    _ => payload.Error.Code
                };
        }
        catch (JsonException)
        {
        }

        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "authentication_required",
            HttpStatusCode.NotFound => "not_found",
            HttpStatusCode.TooManyRequests => "rate_limited",
            _ => "request_failed"
        };
    }

    private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Request body for create, with source given as the wire string from SourceValue.
    /// </summary>
    private sealed record DictionaryCreateRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("term")]
        string Term,
        [property: System.Text.Json.Serialization.JsonPropertyName("source")]
        string Source);

    /// <summary>
    /// Matched by type in CreateRequest and written by CreateAutomaticContent, which writes the
    /// same two field names by hand.
    /// </summary>
    private sealed record DictionaryAutomaticRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("transcript_text")]
        string TranscriptText,
        [property: System.Text.Json.Serialization.JsonPropertyName("corrected_text")]
        string CorrectedText);

    /// <summary>
    /// Total, Page and PageSize are not nullable, so a missing field reads as 0. A missing page
    /// then fails the page echo check in SendGetAsync.
    /// </summary>
    private sealed record DictionaryListResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("entries")]
        IReadOnlyList<DictionaryEntryDto>? Entries,
        [property: System.Text.Json.Serialization.JsonPropertyName("total")]
        int Total,
        [property: System.Text.Json.Serialization.JsonPropertyName("page")]
        int Page,
        [property: System.Text.Json.Serialization.JsonPropertyName("page_size")]
        int PageSize);

    private sealed record DictionaryEntryResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("entry")]
        DictionaryEntryDto? Entry);

    /// <summary>
    /// Matched is nullable so that a missing field can be told apart from false and rejected.
    /// </summary>
    private sealed record DictionaryAutomaticResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("matched")]
        bool? Matched,
        [property: System.Text.Json.Serialization.JsonPropertyName("created_entries")]
        IReadOnlyList<DictionaryAutomaticEntryDto>? CreatedEntries,
        [property: System.Text.Json.Serialization.JsonPropertyName("duplicate_terms")]
        IReadOnlyList<string>? DuplicateTerms);

    private sealed record DictionaryAutomaticEntryDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")]
        Guid Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("term")]
        string? Term,
        [property: System.Text.Json.Serialization.JsonPropertyName("source")]
        string? Source,
        [property: System.Text.Json.Serialization.JsonPropertyName("created_at")]
        string? CreatedAt);

    private sealed record DictionaryErrorResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("error")]
        DictionaryError? Error);

    private sealed record DictionaryError(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")]
        string? Code);

    private sealed record DictionaryEntryDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")]
        Guid Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("term")]
        string? Term,
        [property: System.Text.Json.Serialization.JsonPropertyName("source")]
        string? Source,
        [property: System.Text.Json.Serialization.JsonPropertyName("created_at")]
        string? CreatedAt);

    /// <summary>
    /// What the map keeps for each id: the source the entry had and the account binding it was seen
    /// under.
    /// </summary>
    private sealed record EntryProjection(
        DictionaryEntrySource Source,
        AuthenticationAccountBinding Account);
}
