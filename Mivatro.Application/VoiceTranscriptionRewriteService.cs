/*
 * Two rewrite results: completed carries the text, and failed carries an optional diagnostic code
 * that defaults to null.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivatro.Application;

public sealed record TranscriptionRewriteCompleted(string Text) : TranscriptionRewriteResult;

public sealed record TranscriptionRewriteFailed(string? DiagnosticCode = null) : TranscriptionRewriteResult;
