/*
 * Translates exception type names, live exceptions, free-form result codes and text-delivery step
 * and result strings into shared diagnostic enums. DiagnosticReasons covers exceptions and codes.
 * LocalDiagnosticTextDelivery parses delivery strings into enums and assigns each step a stage. To
 * get a reason, it first tries DiagnosticReasons.FromCode, then its own delivery strings, and only
 * when no string is given does it use the result enum. Unrecognized input ends up as Unknown, or
 * Other for exception names, rather than throwing.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mivatro.Application;

public static class DiagnosticReasons
{
    /// <summary>
    /// Matches exact fully qualified names only, so a derived exception type that is not listed
    /// maps to Other even when its base type is listed. A null name maps to None, which is kept
    /// distinct from an unmatched name.
    /// </summary>
    public static DiagnosticExceptionKind ExceptionKind(string? type)
    {
        return type switch
        {
            "System.OperationCanceledException" or "System.Threading.Tasks.TaskCanceledException" =>
                DiagnosticExceptionKind.Cancelled,
            "System.TimeoutException" => DiagnosticExceptionKind.Timeout,
            "System.UnauthorizedAccessException" => DiagnosticExceptionKind.PermissionDenied,
            "System.IO.IOException" or "System.IO.FileNotFoundException" or "System.IO.DirectoryNotFoundException" =>
                DiagnosticExceptionKind.Storage,
            "System.InvalidOperationException" or "System.ObjectDisposedException" =>
                DiagnosticExceptionKind.InvalidOperation,
            "System.ArgumentException" or "System.ArgumentNullException" or "System.ArgumentOutOfRangeException" =>
                DiagnosticExceptionKind.Argument,
            "System.Text.Json.JsonException" => DiagnosticExceptionKind.Json,
            "System.Net.Http.HttpRequestException" or "System.Net.Sockets.SocketException" =>
                DiagnosticExceptionKind.Network,
            "System.Security.Cryptography.CryptographicException" => DiagnosticExceptionKind.Cryptography,
            null => DiagnosticExceptionKind.None,
            _ => DiagnosticExceptionKind.Other,
        };
    }

    /// <summary>
    /// Type patterns also match subclasses, so TaskCanceledException gives Cancelled through
    /// OperationCanceledException and FileNotFoundException gives Storage through IOException.
    /// JSON, argument and cryptography exceptions fall through to Unknown here, unlike in
    /// ExceptionKind.
    /// </summary>
    public static DiagnosticReason FromException(Exception exception)
    {
        return exception switch
        {
            OperationCanceledException => DiagnosticReason.Cancelled,
            TimeoutException => DiagnosticReason.Timeout,
            UnauthorizedAccessException => DiagnosticReason.PermissionDenied,
            HttpRequestException => DiagnosticReason.Network,
            IOException => DiagnosticReason.Storage,
            _ => DiagnosticReason.Unknown,
        };
    }

    public static DiagnosticReason FromCode(string? code)
    {
        // A case-insensitive parse of a member name comes first, so "timeout" gives Timeout.
        // IsDefined rejects numeric strings that TryParse accepts but that name no member, so
        // "999" gives Unknown instead of an undefined value.
        var stableReason = (
            Enum.TryParse<DiagnosticReason>(code, ignoreCase: true, out var parsed) &&
            Enum.IsDefined(parsed))
            ? parsed : DiagnosticReason.Unknown;
        // The alias table is consulted only when the direct parse gives Unknown. It lower-cases
        // with the invariant culture, so "DeviceBusy" and "devicebusy" both reach Busy. A null
        // code goes to the discard arm and gives Unknown. For example, "quota_exceeded" is not a
        // member name, so the parse fails and the table maps it to Quota.
        return stableReason == DiagnosticReason.Unknown ? code?.ToLowerInvariant() switch
        {
            "success" => DiagnosticReason.None,
            "request_failed" or "transport:http" or "network_error" or "rewrite_ws_error" or "rewrite_http_error" =>
                DiagnosticReason.Network,
            "copy_to_clipboard_failed" => DiagnosticReason.CopyFailed,
            "blank_response" or "emptytranscript" or "rewrite_blank_fallback" => DiagnosticReason.Empty,
            "access_denied" or "permission_denied" or "accessdenied" => DiagnosticReason.PermissionDenied,
            "quota_exceeded" or "quota_exhausted" or "membershipquotaexceeded" => DiagnosticReason.Quota,
            "unauthenticated" or "authenticationrequired" or "authentication_required" =>
                DiagnosticReason.Authentication,
            "final_timeout" or "capturestoptimeout" or "rewrite_timeout" or "transcriptionfinishtimeout" or
                "noaudiobuffersproducedduringstartup" or "first_audio_timeout" => DiagnosticReason.Timeout,
            "api_rate_limited" or "unclassified_rate_limit" or "provider_rate_limited" or
                "server_capacity_exhausted" => DiagnosticReason.Busy,
            "audio_read_failed" => DiagnosticReason.Unavailable,
            "storagefailed" or "persistence_failed" => DiagnosticReason.Storage,
            // Windows recording reasons are convenient UI keys, but the shared
            // mechanism vocabulary avoids depending on operating-system codes.
            "devicebusy" => DiagnosticReason.Busy,
            "endpointinactive" or "deviceinvalidated" or "deviceunavailable" or "audioserviceunavailable" or
                "endpointinitializationfailed" => DiagnosticReason.Unavailable,
            "unsupportedformat" => DiagnosticReason.Invalid,
            "buffercapacityexceeded" => DiagnosticReason.BufferOverflow,
            _ => DiagnosticReason.Unknown,
        } : stableReason;
    }
}

public static class LocalDiagnosticTextDelivery
{
    /// <summary>
    /// Dashes are removed before parsing, so "paste-input-send" is read as PasteInputSend
    /// case-insensitively; null or unmatched text gives Unknown.
    /// </summary>
    public static DiagnosticDeliveryStep Step(string? value)
    {
        return Parse(value, DiagnosticDeliveryStep.Unknown);
    }

    public static DiagnosticDeliveryResult Result(string? value)
    {
        return Parse(value, DiagnosticDeliveryResult.Unknown);
    }

    /// <summary>
    /// Shared by Step and Result. A null value makes TryParse fail, so the caller's fallback is
    /// returned. The IsDefined check keeps numeric strings from producing undefined enum values.
    /// </summary>
    static T Parse<T>(string? value, T unknown) where T : struct, Enum =>
        Enum.TryParse(value?.Replace("-", "", StringComparison.Ordinal), ignoreCase: true, out T parsed) &&
        Enum.IsDefined(parsed)
            ? parsed : unknown;

    /// <summary>
    /// Groups steps into coarse stages. Any step not listed, including Unknown, is reported as
    /// Protocol.
    /// </summary>
    public static DiagnosticStage Stage(DiagnosticDeliveryStep step)
    {
        return step switch
        {
            DiagnosticDeliveryStep.Accepted or
                DiagnosticDeliveryStep.Completed or
                DiagnosticDeliveryStep.PublishAdmission => DiagnosticStage.Delivery,
            DiagnosticDeliveryStep.TargetCapture or
                DiagnosticDeliveryStep.PasteRevalidate or
                DiagnosticDeliveryStep.PastePostTarget => DiagnosticStage.Target,
            DiagnosticDeliveryStep.PasteValidation => DiagnosticStage.Validation,
            DiagnosticDeliveryStep.LearningBaseline => DiagnosticStage.Admission,
            DiagnosticDeliveryStep.PasteInput or
                DiagnosticDeliveryStep.PasteInputSend or
                DiagnosticDeliveryStep.PasteGate or
                DiagnosticDeliveryStep.PasteInputPrecheck or
                DiagnosticDeliveryStep.PasteInputCheck => DiagnosticStage.Input,
            DiagnosticDeliveryStep.ClipboardWorker or
                DiagnosticDeliveryStep.ClipboardPrepare or
                DiagnosticDeliveryStep.ClipboardRestore or
                DiagnosticDeliveryStep.ClipboardCopy or
                DiagnosticDeliveryStep.CopyFallback or
                DiagnosticDeliveryStep.CopyPlatform or
                DiagnosticDeliveryStep.CopyRecovery => DiagnosticStage.Clipboard,
            _ => DiagnosticStage.Protocol,
        };
    }

    /// <summary>
    /// A non-null value always decides the outcome on its own. If the value matches neither a
    /// stable code nor a delivery string, the method returns Unknown without looking at the result.
    /// For example, Reason("deadline", InsertedConfirmed) gives Timeout, and Reason("other",
    /// TimedOut) gives Unknown.
    /// </summary>
    public static DiagnosticReason Reason(
        string? value, DiagnosticDeliveryResult result)
    {
        if (value is not null)
        {
            // Running FromCode first means DiagnosticReason member names and the shared aliases
            // resolve before the delivery-specific strings below.
            var stableReason = DiagnosticReasons.FromCode(value);
            if (stableReason != DiagnosticReason.Unknown)
                return stableReason;

            // Unlike FromCode, this switch is case-sensitive and keeps dashes, so "target-changed"
            // matches but "Target-Changed" does not.
            return value switch
            {
                "target-changed" or "foreground-target-changed" or "TargetChanged" =>
                    DiagnosticReason.TargetChanged,
                "deadline" or "deadline-before-send" or "DeadlineExceeded" => DiagnosticReason.Timeout,
                "InvalidLifecycle" or "cancelled-before-send" or "side-effects-closed" =>
                    DiagnosticReason.Cancelled,
                "open-clipboard" or "ClipboardOwnershipLost" or "clipboard-lease-unavailable" =>
                    DiagnosticReason.ClipboardUnavailable,
                "native-target-unavailable" or "TargetUnavailable" or "WorkerUnavailable" =>
                    DiagnosticReason.Unavailable,
                "InputRejected" or "payload-mismatch" or "precondition" => DiagnosticReason.Invalid,
                "PostValidationUnconfirmed" or "paste-consumption-unconfirmed" => DiagnosticReason.Unconfirmed,
                _ => DiagnosticReason.Unknown,
            };
        }

        // Reached only for a null value. Failed, RestoreFailed and InputStateUnknown deliberately
        // map to Unknown, while any result not listed here maps to None.
        return result switch
        {
            DiagnosticDeliveryResult.Rejected => DiagnosticReason.Invalid,
            DiagnosticDeliveryResult.Blocked or DiagnosticDeliveryResult.ModifierStillPressed or
                DiagnosticDeliveryResult.ImeCompositionActive => DiagnosticReason.Busy,
            DiagnosticDeliveryResult.Changed => DiagnosticReason.TargetChanged,
            DiagnosticDeliveryResult.Unavailable => DiagnosticReason.Unavailable,
            DiagnosticDeliveryResult.TimedOut => DiagnosticReason.Timeout,
            DiagnosticDeliveryResult.Cancelled or DiagnosticDeliveryResult.Abandoned =>
                DiagnosticReason.Cancelled,
            DiagnosticDeliveryResult.Unconfirmed => DiagnosticReason.Unconfirmed,
            DiagnosticDeliveryResult.InsertedConfirmed => DiagnosticReason.InsertedConfirmed,
            DiagnosticDeliveryResult.CopiedToClipboard => DiagnosticReason.CopiedToClipboard,
            DiagnosticDeliveryResult.CopyFailed => DiagnosticReason.CopyFailed,
            DiagnosticDeliveryResult.EmptyTranscript => DiagnosticReason.Empty,
            DiagnosticDeliveryResult.DispatchedUnverified => DiagnosticReason.DispatchedUnverified,
            DiagnosticDeliveryResult.Unknown or DiagnosticDeliveryResult.Failed or
                DiagnosticDeliveryResult.RestoreFailed or DiagnosticDeliveryResult.InputStateUnknown =>
                DiagnosticReason.Unknown,
            _ => DiagnosticReason.None,
        };
    }
}
