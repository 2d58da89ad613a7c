/*
 * Declares immutable server event records for the transcription protocol, each a sealed subtype of
 * TranscriptionV1ServerEvent, so a single base type can carry any of them and positional syntax
 * gives value equality and deconstruction.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Mivatro.Infrastructure;

internal sealed record TranscriptionV1ErrorEvent(string Code, string Message) : TranscriptionV1ServerEvent;
/// <summary>
/// Has no fields, so any two instances compare equal.
/// </summary>
internal sealed record TranscriptionV1ClosedEvent() : TranscriptionV1ServerEvent;
internal sealed record TranscriptionV1RewriteStartedEvent(
    string SessionId,
    string RewriteRequestId,
    string ServerRequestId) : TranscriptionV1ServerEvent;

/// <summary>
/// Repeats the started event's three identifiers and adds Text.
/// </summary>
internal sealed record TranscriptionV1RewriteCompletedEvent(
    string SessionId,
    string RewriteRequestId,
    string ServerRequestId,
    string Text) : TranscriptionV1ServerEvent;

internal sealed record TranscriptionV1RewriteErrorEvent(
    string SessionId,
    string RewriteRequestId,
    string ServerRequestId,
    string Code,
    string FailureCode) : TranscriptionV1ServerEvent;
internal sealed record TranscriptionV1SessionFinishedEvent(string SessionId) : TranscriptionV1ServerEvent;
