/*
 * Validates and decodes UTF-8 JSON server messages from one transcription stream into typed event
 * records, and throws TranscriptionV1ProtocolException for any message that breaks the protocol.
 * Decode checks the size limit, parses the message, rejects duplicate fields and then dispatches
 * on the type field to a per-type decoder. Those decoders read fields through shared strict
 * helpers and update state kept across calls. Partial and final segments are counted and ordered
 * until completed arrives. After that the rewrite lifecycle is allowed: started, then completed or
 * error, or a skipped session finish, with one terminal per instance. Messages of one stream must
 * pass through one instance in arrival order, because each check depends on earlier ones.
 */
using System.Text;
using System.Text.Json;

namespace Mivatro.Infrastructure;

/// <summary>
/// State only moves forward: no member clears the counters, the stored finals or the rewrite
/// terminal once they are set.
/// </summary>
internal sealed class TranscriptionV1EventDecoder
{
    private readonly TranscriptionV1ProtocolLimits _limits;
    /// <summary>
    /// Counts partial and final segments accepted before completed. Replayed identical finals and
    /// segments that arrive after completed are not counted.
    /// </summary>
    private long _eventCount;
    /// <summary>
    /// Running UTF-8 byte total of accepted final texts, kept within MaxCumulativeFinalTextBytes.
    /// </summary>
    private int _cumulativeFinalTextBytes;
    /// <summary>
    /// Highest accepted final segment id. It starts at 0, so the first accepted segment id must be
    /// at least 1, and completed must echo this value.
    /// </summary>
    private long _lastFinalSegmentId;
    /// <summary>
    /// Set by the first valid completed. After that, segments pass through unchecked and rewrite
    /// events become allowed.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Marks an accepted rewrite_started, which forbids a second start and a skipped session
    /// finish.
    /// </summary>
    private bool _rewriteStarted;
    /// <summary>
    /// Holds 0 or 1 and is an int so it can go through Volatile.Read and Volatile.Write. A value of
    /// 1 means a rewrite terminal was accepted: a completion, an error or a skipped finish.
    /// </summary>
    private int _rewriteTerminal;
    /// <summary>
    /// These three correlation ids are cached together from the first accepted rewrite event, and
    /// every later accepted rewrite event must match them.
    /// </summary>
    private string? _rewriteSessionId;
    private string? _rewriteRequestId;
    private string? _serverRequestId;
    /// <summary>
    /// Accepted final texts keyed by segment id. A resent final with identical text is returned
    /// again instead of failing the ordering check.
    /// </summary>
    private readonly Dictionary<long, string> _finals = new();
    /// <summary>
    /// True whenever a constructor taking an expected finish request id was used, even when that id
    /// is null.
    /// </summary>
    private readonly bool _validateFinishRequestId;
    private readonly string? _expectedFinishRequestId;
    /// <summary>
    /// True only with the four-argument constructor. In that case rewrite events are filtered
    /// against the expected session and server request ids.
    /// </summary>
    private readonly bool _validateRewriteCorrelation;
    private readonly string? _expectedRewriteSessionId;
    private readonly string? _expectedRewriteServerRequestId;

    /// <summary>
    /// Turns true once a rewrite terminal is accepted, including a blank rewrite_completed that
    /// then throws.
    /// </summary>
    internal bool HasAuthoritativeRewriteTerminal
        => Volatile.Read(ref _rewriteTerminal) != 0;

    /// <summary>
    /// Null until an accepted rewrite event caches all three correlation ids.
    /// </summary>
    internal Mivatro.Application.TranscriptionRewriteCorrelation? AcceptedRewriteCorrelation
        => _rewriteSessionId is null || _rewriteRequestId is null || _serverRequestId is null
            ? null
            : new Mivatro.Application.TranscriptionRewriteCorrelation(
                _rewriteSessionId,
                _rewriteRequestId,
                _serverRequestId);

    /// <summary>
    /// Uses the default limits and turns off both the finish and the rewrite correlation checks.
    /// </summary>
    public TranscriptionV1EventDecoder()
        : this(TranscriptionV1ProtocolLimits.Default)
    {
    }

    internal TranscriptionV1EventDecoder(TranscriptionV1ProtocolLimits limits)
        : this(limits, null, false, false, null, null)
    {
    }

    /// <summary>
    /// Enables the completed request_id check. A null expected id then rejects any completed
    /// message that carries a request_id.
    /// </summary>
    internal TranscriptionV1EventDecoder(
        TranscriptionV1ProtocolLimits limits,
        string? expectedFinishRequestId)
        : this(limits, expectedFinishRequestId, true, false, null, null)
    {
    }

    /// <summary>
    /// Enables both checks. A null or blank expected session id matches no session, so every
    /// rewrite event and session finish is then ignored.
    /// </summary>
    internal TranscriptionV1EventDecoder(
        TranscriptionV1ProtocolLimits limits,
        string? expectedFinishRequestId,
        string? expectedRewriteSessionId,
        string? expectedRewriteServerRequestId)
        : this(
            limits,
            expectedFinishRequestId,
            true,
            true,
            expectedRewriteSessionId,
            expectedRewriteServerRequestId)
    {
    }

    private TranscriptionV1EventDecoder(
        TranscriptionV1ProtocolLimits limits,
        string? expectedFinishRequestId,
        bool validateFinishRequestId,
        bool validateRewriteCorrelation,
        string? expectedRewriteSessionId,
        string? expectedRewriteServerRequestId)
    {
        _limits = limits ?? throw new ArgumentNullException(nameof(limits));
        _expectedFinishRequestId = expectedFinishRequestId;
        _validateFinishRequestId = validateFinishRequestId;
        _validateRewriteCorrelation = validateRewriteCorrelation;
        // Blank values become null and other values are trimmed, so " abc " is compared as "abc".
        _expectedRewriteSessionId = NormalizeExpectedToken(expectedRewriteSessionId);
        _expectedRewriteServerRequestId = NormalizeExpectedToken(expectedRewriteServerRequestId);
    }

    public TranscriptionV1ServerEvent Decode(ReadOnlySpan<byte> utf8Json)
    {
        // The raw byte length is checked before parsing, so an oversized message is never parsed.
        if (utf8Json.Length > _limits.MaxServerEventMessageBytes)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.MessageCapacityExceeded,
                "The transcription server message exceeds capacity.");
        }

        JsonDocument document;
        try
        {
            // Copies the span into an array for JsonDocument.Parse, and wraps any JsonException as
            // InvalidJson with the original as inner exception.
            document = JsonDocument.Parse(utf8Json.ToArray());
        }
        catch (JsonException exception)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidJson,
                "The transcription server message is not valid JSON.",
                exception);
        }

        // The document is disposed after the switch. The returned events hold strings read out of
        // the elements, not the elements themselves.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Failure(
                    TranscriptionV1ProtocolFailureKind.InvalidShape,
                    "The transcription server message must be a JSON object.");
            }

            // Duplicate names are rejected before any lookup, so each field read through
            // TryGetProperty has only one candidate value.
            RejectDuplicateProperties(root);

            // Matching is by exact string, so unknown or differently cased types fall to
            // UnexpectedMessageType.
            var type = RequiredString(root, "type");
            return type switch
            {
                "partial" => DecodeSegment(root, final: false),
                "final" => DecodeSegment(root, final: true),
                "completed" => DecodeCompleted(root),
                "error" => DecodeError(root),
                "closed" => DecodeClosed(root),
                "rewrite_started" => DecodeRewriteStarted(root),
                "rewrite_completed" => DecodeRewriteCompleted(root),
                "rewrite_error" => DecodeRewriteError(root),
                "transcription_session_finished" => DecodeSessionFinished(root),
                _ => throw Failure(
                    TranscriptionV1ProtocolFailureKind.UnexpectedMessageType,
                    "The transcription server message type is unsupported.")
            };
        }
    }

    private TranscriptionV1ServerEvent DecodeSegment(JsonElement root, bool final)
    {
        // Segments may have empty text. The text limit counts UTF-8 bytes, so four three-byte
        // characters count as 12.
        var text = RequiredString(root, "text", allowEmpty: true);
        var segmentId = RequiredInt64(root, "segment_id");
        var textByteCount = TranscriptionV1Protocol.Utf8ByteCount(text);
        if (textByteCount > _limits.MaxEventTextBytes)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.EventTextCapacityExceeded,
                "The transcription event text exceeds capacity.");
        }
        // After completed, segments are returned without the ordering, count or cumulative checks
        // and leave all state unchanged.
        if (_completed)
        {
            return final
                ? new TranscriptionV1FinalEvent(text, segmentId)
                : new TranscriptionV1PartialEvent(text, segmentId);
        }
        // A replayed final whose text matches the stored one is returned without being counted
        // again. A different text for the same id falls through and fails the ordering check
        // below.
        if (final &&
            _finals.TryGetValue(segmentId, out var previousText) &&
            string.Equals(previousText, text, StringComparison.Ordinal))
        {
            return new TranscriptionV1FinalEvent(text, segmentId);
        }
        // Every new segment must follow the last final. After final 5, partial 5 or final 4 is
        // rejected, but partial 6 is accepted. Partial ids are not recorded, so partials only need
        // to exceed the last final.
        if (segmentId <= _lastFinalSegmentId)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "A transcription segment conflicts with the accepted final snapshot.");
        }
        // The limit covers partials and finals together and is checked before incrementing. With a
        // limit of 3, the fourth new segment fails.
        if (_eventCount >= _limits.MaxPartialAndFinalEvents)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.EventCountCapacityExceeded,
                "The transcription event count exceeds capacity.");
        }
        // Written as a subtraction so the sum cannot overflow. With a limit of 100 and 90 bytes
        // already used, an 11-byte final fails because 11 > 10.
        if (final && textByteCount > _limits.MaxCumulativeFinalTextBytes - _cumulativeFinalTextBytes)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.CumulativeFinalTextCapacityExceeded,
                "The cumulative final transcription text exceeds capacity.");
        }

        // State changes only after every check has passed, so a rejected segment leaves the
        // counters and the stored finals untouched.
        _eventCount++;
        if (final)
        {
            _cumulativeFinalTextBytes += textByteCount;
            _lastFinalSegmentId = segmentId;
            _finals.Add(segmentId, text);
            return new TranscriptionV1FinalEvent(text, segmentId);
        }

        return new TranscriptionV1PartialEvent(text, segmentId);
    }

    private TranscriptionV1CompletedEvent DecodeCompleted(JsonElement root)
    {
        if (_completed)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription stream emitted completed more than once.");
        }

        // last_segment_id must equal the last accepted final, or 0 when no final has been
        // accepted.
        var lastSegmentId = RequiredInt64(root, "last_segment_id");
        if (lastSegmentId != _lastFinalSegmentId)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "A completed last_segment_id must match the last final segment.");
        }

        // request_id may be absent. It is compared only when it is present and the finish check is
        // enabled.
        var requestId = OptionalToken(root, "request_id", TranscriptionV1Protocol.MaxCorrelationIdLength);
        if (_validateFinishRequestId &&
            requestId is not null &&
            !string.Equals(requestId, _expectedFinishRequestId, StringComparison.Ordinal))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The completed request_id does not match the current finish request.");
        }

        // Set before vid is read, so a malformed vid throws after completed has already been
        // recorded.
        _completed = true;
        var vid = OptionalToken(root, "vid", 128);
        return new TranscriptionV1CompletedEvent(lastSegmentId, requestId, vid);
    }

    private static TranscriptionV1ErrorEvent DecodeError(JsonElement root)
    {
        // Error events change no state. code must be a token, and message must be non-blank and
        // within 4096 UTF-8 bytes.
        return new TranscriptionV1ErrorEvent(
            RequiredToken(root, "code", TranscriptionV1Protocol.MaxProtocolCodeLength),
            RequiredBoundedString(root, "message", 4096));
    }

    /// <summary>
    /// Carries no fields, and no other property of the message is read.
    /// </summary>
    private static TranscriptionV1ClosedEvent DecodeClosed(JsonElement root)
    {
        return new TranscriptionV1ClosedEvent();
    }

    private TranscriptionV1RewriteStartedEvent DecodeRewriteStarted(JsonElement root)
    {
        // The three ids are read and checked for distinctness before deciding whether to ignore
        // the event, so a malformed correlation throws even for a foreign event.
        var correlation = ReadRewriteCorrelation(root);
        var result = new TranscriptionV1RewriteStartedEvent(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId);
        // Events for another session or server request are returned without checks or state
        // changes. Under validation, events that differ from an already cached correlation are
        // treated the same way.
        if (ShouldIgnoreRewriteCorrelation(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId))
        {
            return result;
        }

        // The checks run in this order: outcome literal, completed and no terminal yet, no earlier
        // start, then correlation. The start flag is set last, so any failure leaves it clear.
        RequireLiteral(root, "transcription_outcome", "success");
        RequireRewriteOpen();
        if (_rewriteStarted)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription stream emitted rewrite_started more than once.");
        }
        CacheOrValidateRewriteCorrelation(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId);
        _rewriteStarted = true;
        return result;
    }

    private TranscriptionV1RewriteCompletedEvent DecodeRewriteCompleted(JsonElement root)
    {
        var correlation = ReadRewriteCorrelation(root);
        // Ignored completions come back with empty text, so they carry no rewrite output.
        if (ShouldIgnoreRewriteCorrelation(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId))
        {
            return new TranscriptionV1RewriteCompletedEvent(
                correlation.sessionId,
                correlation.rewriteRequestId,
                correlation.serverRequestId,
                string.Empty);
        }

        var text = RequiredString(root, "text", allowEmpty: true);
        // Blankness is recorded here but raised only after the terminal is set below.
        var isBlank = string.IsNullOrWhiteSpace(text);
        if (TranscriptionV1Protocol.Utf8ByteCount(text) > TranscriptionV1Protocol.MaxRewriteOutputTextBytes)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.EventTextCapacityExceeded,
                "The rewrite output exceeds capacity.");
        }
        // style and duration_ms are validated but not carried in the event.
        RequiredToken(root, "style", 128);
        RequiredNonNegativeInt64(root, "duration_ms");
        RequireLiteral(root, "transcription_outcome", "success");
        RequireLiteral(root, "rewrite_outcome", "success");

        var result = new TranscriptionV1RewriteCompletedEvent(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId,
            text);
        RequireRewriteOpen();
        CacheOrValidateRewriteCorrelation(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId);
        // Set before the blank check, so a blank rewrite still closes the lifecycle. It throws
        // BlankRewriteOutput here, and any later rewrite event fails RequireRewriteOpen.
        Volatile.Write(ref _rewriteTerminal, 1);
        if (isBlank)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.BlankRewriteOutput,
                "The rewrite output cannot be blank.");
        }
        return result;
    }

    private TranscriptionV1RewriteErrorEvent DecodeRewriteError(JsonElement root)
    {
        var correlation = ReadRewriteCorrelation(root);
        if (ShouldIgnoreRewriteCorrelation(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId))
        {
            // Ignored errors use "ignored" as both the code and the failure code.
            return new TranscriptionV1RewriteErrorEvent(
                correlation.sessionId,
                correlation.rewriteRequestId,
                correlation.serverRequestId,
                "ignored",
                "ignored");
        }

        var code = RequiredToken(root, "code", TranscriptionV1Protocol.MaxProtocolCodeLength);
        // message, failure_phase, retryable and duration_ms are only validated. code and
        // failure_code are kept in the event.
        RequiredBoundedString(root, "message", TranscriptionV1Protocol.MaxRewriteErrorMessageBytes);
        RequiredToken(root, "failure_phase", 128);
        var failureCode = RequiredToken(root, "failure_code", TranscriptionV1Protocol.MaxProtocolCodeLength);
        RequiredBoolean(root, "retryable");
        RequiredNonNegativeInt64(root, "duration_ms");
        RequireLiteral(root, "transcription_outcome", "success");
        RequireLiteral(root, "rewrite_outcome", "failed");
        var result = new TranscriptionV1RewriteErrorEvent(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId,
            code,
            failureCode);
        // An accepted error is terminal like a completion and closes the lifecycle for later
        // rewrite events.
        RequireRewriteOpen();
        CacheOrValidateRewriteCorrelation(
            correlation.sessionId,
            correlation.rewriteRequestId,
            correlation.serverRequestId);
        Volatile.Write(ref _rewriteTerminal, 1);
        return result;
    }

    private TranscriptionV1SessionFinishedEvent DecodeSessionFinished(JsonElement root)
    {
        // Only the session id is matched here, not the server request id, and no correlation is
        // cached.
        var sessionId = RequiredToken(root, "session_id", TranscriptionV1Protocol.MaxSessionIdLength);
        var result = new TranscriptionV1SessionFinishedEvent(sessionId);
        if (!MatchesExpectedRewriteSession(sessionId))
        {
            return result;
        }

        RequireLiteral(root, "transcription_outcome", "success");
        // This path is the skipped rewrite. It needs rewrite_outcome "skipped", an open lifecycle
        // and no earlier rewrite_started.
        RequireLiteral(root, "rewrite_outcome", "skipped");
        RequireRewriteOpen();
        if (_rewriteStarted)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "A skipped rewrite terminal cannot follow rewrite_started.");
        }

        Volatile.Write(ref _rewriteTerminal, 1);
        return result;
    }

    /// <summary>
    /// Shared gate for accepted rewrite events: completed must already be accepted, and no rewrite
    /// terminal may exist yet.
    /// </summary>
    private void RequireRewriteOpen()
    {
        if (!_completed)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "A rewrite event cannot precede completed.");
        }

        // Post-terminal rewrite messages cannot mutate an outcome that was
        // already reported.
        if (HasAuthoritativeRewriteTerminal)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "A rewrite event cannot follow a rewrite terminal.");
        }
    }

    private static (string sessionId, string rewriteRequestId, string serverRequestId)
        ReadRewriteCorrelation(JsonElement root)
    {
        var sessionId = RequiredToken(root, "session_id", TranscriptionV1Protocol.MaxSessionIdLength);
        var rewriteRequestId = RequiredToken(root, "rewrite_request_id", TranscriptionV1Protocol.MaxCorrelationIdLength);
        var serverRequestId = RequiredToken(root, "server_request_id", TranscriptionV1Protocol.MaxCorrelationIdLength);
        // Equal values across the three fields are rejected, for example session_id and
        // server_request_id both "a1".
        if (!AreDistinct(sessionId, rewriteRequestId, serverRequestId))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The rewrite lifecycle correlation fields must be distinct.");
        }
        return (sessionId, rewriteRequestId, serverRequestId);
    }

    private static bool AreDistinct(params string[] values)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // HashSet.Add returns false for a repeat, and All stops at the first false.
        return values.All(seen.Add);
    }

    /// <summary>
    /// Without rewrite validation every owner matches. With it, the session must match and the
    /// expected server request id must be non-null and equal exactly.
    /// </summary>
    private bool MatchesExpectedRewriteOwner(string sessionId, string serverRequestId)
    {
        // A stale or sibling rewrite lifecycle cannot terminate this
        // transcript because its server correlation is from a different
        // request generation.
        return MatchesExpectedRewriteSession(sessionId) &&
            (!_validateRewriteCorrelation ||
                (_expectedRewriteServerRequestId is not null &&
                    string.Equals(
                        serverRequestId,
                        _expectedRewriteServerRequestId,
                        StringComparison.Ordinal)));
    }

    private bool ShouldIgnoreRewriteCorrelation(
        string sessionId,
        string rewriteRequestId,
        string serverRequestId)
    {
        // Without validation, a mismatch against the cached correlation is not ignored. It reaches
        // CacheOrValidateRewriteCorrelation, which throws.
        return !MatchesExpectedRewriteOwner(sessionId, serverRequestId) ||
            (_validateRewriteCorrelation &&
                _rewriteSessionId is not null &&
                (!string.Equals(_rewriteSessionId, sessionId, StringComparison.Ordinal) ||
                 !string.Equals(_rewriteRequestId, rewriteRequestId, StringComparison.Ordinal) ||
                 !string.Equals(_serverRequestId, serverRequestId, StringComparison.Ordinal)));
    }

    private bool MatchesExpectedRewriteSession(string sessionId)
    {
        // With validation on and no expected session, no session id matches.
        return !_validateRewriteCorrelation ||
            (_expectedRewriteSessionId is not null &&
                string.Equals(sessionId, _expectedRewriteSessionId, StringComparison.Ordinal));
    }

    private static string? NormalizeExpectedToken(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private void CacheOrValidateRewriteCorrelation(
        string sessionId,
        string rewriteRequestId,
        string serverRequestId)
    {
        // The first accepted rewrite event fixes all three ids. The session id alone serves as the
        // test because the three are assigned together.
        if (_rewriteSessionId is null)
        {
            _rewriteSessionId = sessionId;
            _rewriteRequestId = rewriteRequestId;
            _serverRequestId = serverRequestId;
            return;
        }

        if (!string.Equals(_rewriteSessionId, sessionId, StringComparison.Ordinal) ||
            !string.Equals(_rewriteRequestId, rewriteRequestId, StringComparison.Ordinal) ||
            !string.Equals(_serverRequestId, serverRequestId, StringComparison.Ordinal))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The rewrite lifecycle correlation fields do not match.");
        }
    }

    private static void RejectDuplicateProperties(JsonElement root)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw Failure(
                    TranscriptionV1ProtocolFailureKind.InvalidShape,
                    "The transcription server message contains duplicate fields.");
            }
        }
    }

    private static string RequiredString(
        JsonElement root,
        string propertyName,
        bool allowEmpty = false)
    {
        // A missing field, JSON null or a non-string value all fail here. An empty string fails
        // unless allowEmpty is set.
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message is missing a required string field.");
        }
        var result = value.GetString();
        if (result is null || (!allowEmpty && result.Length == 0))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message contains an invalid string field.");
        }
        return result;
    }

    private static string? OptionalString(JsonElement root, string propertyName)
    {
        // An absent field gives null, but an explicit JSON null is rejected because its kind is
        // not String.
        if (!root.TryGetProperty(propertyName, out var value))
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message contains an invalid optional string field.");
        }
        return value.GetString();
    }

    private static string? OptionalToken(JsonElement root, string propertyName, int maxLength)
    {
        var result = OptionalString(root, propertyName);
        // A present token must be 1 to maxLength characters, all from the token alphabet.
        if (result is not null && (result.Length == 0 ||
            result.Length > maxLength ||
            !result.All(IsProtocolTokenCharacter)))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message contains an invalid optional token field.");
        }
        return result;
    }

    private static string RequiredBoundedString(
        JsonElement root,
        string propertyName,
        int maxUtf8Bytes)
    {
        var result = RequiredString(root, propertyName);
        // Rejects whitespace-only text and limits UTF-8 bytes rather than characters.
        if (string.IsNullOrWhiteSpace(result) ||
            TranscriptionV1Protocol.Utf8ByteCount(result) > maxUtf8Bytes)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message contains an oversized string field.");
        }
        return result;
    }

    private static string RequiredToken(JsonElement root, string propertyName, int maxLength)
    {
        var result = RequiredString(root, propertyName);
        // Empty values already fail in RequiredString. Length counts chars, which equals bytes
        // here because only ASCII characters pass.
        if (result.Length > maxLength || !result.All(IsProtocolTokenCharacter))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message contains an invalid token field.");
        }
        return result;
    }

    private static bool IsProtocolTokenCharacter(char value)
    {
        // Only ASCII letters, digits and . _ : - pass, so spaces and non-ASCII letters fail.
        return value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or
            '.' or '_' or ':' or '-';
    }

    private static void RequireLiteral(JsonElement root, string propertyName, string expected)
    {
        // Uses an exact ordinal match, so "Success" fails against "success". Missing or empty
        // fields fail earlier in RequiredString.
        if (!string.Equals(RequiredString(root, propertyName), expected, StringComparison.Ordinal))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message contains an invalid outcome field.");
        }
    }

    private static bool RequiredBoolean(JsonElement root, string propertyName)
    {
        // Only JSON true or false pass. Strings such as "true" and numbers fail.
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message is missing a required boolean field.");
        }
        return value.GetBoolean();
    }

    private static long RequiredNonNegativeInt64(JsonElement root, string propertyName)
    {
        var value = RequiredInt64(root, propertyName);
        // Zero is accepted.
        if (value < 0)
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message contains a negative duration field.");
        }
        return value;
    }

    private static long RequiredInt64(JsonElement root, string propertyName)
    {
        // A quoted number fails the kind check. Fractions and values beyond the long range fail
        // TryGetInt64, for example 1.5 or 1e20.
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out var result))
        {
            throw Failure(
                TranscriptionV1ProtocolFailureKind.InvalidShape,
                "The transcription server message is missing a required integer field.");
        }
        return result;
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so call sites write throw Failure(...), which
    /// also works as a switch arm.
    /// </summary>
    private static TranscriptionV1ProtocolException Failure(
        TranscriptionV1ProtocolFailureKind kind,
        string message,
        Exception? innerException = null)
    {
        return new TranscriptionV1ProtocolException(kind, message, innerException);
    }
}

internal sealed record TranscriptionV1ProtocolLimits(
    int MaxEventTextBytes,
    int MaxCumulativeFinalTextBytes,
    long MaxPartialAndFinalEvents,
    int MaxServerEventMessageBytes,
    int MaxAudioFrameBytes)
{
    /// <summary>
    /// Each cap is copied from the TranscriptionV1Protocol constant of the same name.
    /// </summary>
    public static TranscriptionV1ProtocolLimits Default { get; } = new(
        MaxEventTextBytes: TranscriptionV1Protocol.MaxEventTextBytes,
        MaxCumulativeFinalTextBytes: TranscriptionV1Protocol.MaxCumulativeFinalTextBytes,
        MaxPartialAndFinalEvents: TranscriptionV1Protocol.MaxPartialAndFinalEvents,
        MaxServerEventMessageBytes: TranscriptionV1Protocol.MaxServerEventMessageBytes,
        MaxAudioFrameBytes: TranscriptionV1Protocol.MaxAudioFrameBytes);
}
