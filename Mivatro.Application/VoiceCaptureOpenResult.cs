/*
 * Reports the outcome of trying to open a voice capture, as either a live session or a diagnostic.
 * It also declares the session contract, the parameters for opening a transcription connection,
 * and a snapshot of language preferences.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Unicode;
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed record VoiceCaptureOpenResult
{
    /// <summary>
    /// The constructor is private, so the two factories are the only way in: a success never has a
    /// diagnostic, and a failure never has a session.
    /// </summary>
    private VoiceCaptureOpenResult(
        IVoiceCaptureSession? session,
        VoiceCaptureDiagnosticCode? diagnostic,
        RuntimeCapabilityFailure? readinessFeedback)
    {
        Session = session;
        Diagnostic = diagnostic;
        ReadinessFeedback = readinessFeedback;
    }

    public IVoiceCaptureSession? Session { get; }
    public RuntimeCapabilityFailure? ReadinessFeedback { get; }
    public VoiceCaptureDiagnosticCode? Diagnostic { get; }
    /// <summary>
    /// Depends only on Session, so every result built by Failed reports false.
    /// </summary>
    public bool Opened => Session is not null;

    /// <summary>
    /// A null session throws instead of yielding a result that is neither opened nor diagnosed.
    /// </summary>
    public static VoiceCaptureOpenResult Success(IVoiceCaptureSession session) =>
        new(session ?? throw new ArgumentNullException(nameof(session)), null, null);

    public static VoiceCaptureOpenResult Failed(
        VoiceCaptureDiagnosticCode diagnostic,
        RuntimeCapabilityFailure? readinessFeedback = null) =>
        new(null, diagnostic, readinessFeedback);
}

public interface IVoiceCaptureSession : IAsyncDisposable
{
    VoiceCaptureIdentity Identity { get; }
    Task StopAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The default body does nothing, so sessions without interaction feedback need not implement
    /// it.
    /// </summary>
    void ActivateInteractionFeedback()
    {
    }
}

public sealed record TranscriptionConnectionRequest(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    string? Language = null,
    string? SessionId = null,
    string? UpgradeRequestId = null,
    bool UseUnboundedConnectionAttemptTimeout = false,
    string? FinishRequestId = null,
    string? RewriteAcceptLanguage = null,
    string? RewriteSourceLanguage = null,
    string? RewriteTargetLanguage = null)
{
    public DiagnosticFeature LocalDiagnosticFeature { get; init; } = DiagnosticFeature.Voice;
    public TranscriptionRequestSource Source { get; init; }
    public IContextPublicationSource Context { get; init; }
}

public sealed record VoiceLanguagePreferenceSnapshot(
    string? TranscriptionLanguage,
    string? RewriteAcceptLanguage,
    string? RewriteSourceLanguage,
    string? RewriteTargetLanguage)
{
    /// <summary>
    /// A single shared instance whose four languages are all null.
    /// </summary>
    public static VoiceLanguagePreferenceSnapshot AutoDetect { get; } = new(null, null, null, null);
}
