/*
 * Maps engine, runtime delivery and settings write failure codes to a recovery action. Each
 * overload is a pure switch with a catch-all default.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public static class KeyboardRecoveryPolicy
{
    /// <summary>
    /// Start and attach failures are retried automatically and a hook conflict asks the user. Any
    /// other engine code, including unlisted ones, requires an application restart.
    /// </summary>
    public static KeyboardRecoveryAction For(EngineFailureCode failure) => failure switch
    {
        EngineFailureCode.CommandRejected or EngineFailureCode.AttachFailed
            or EngineFailureCode.TrustFailed or EngineFailureCode.BindingFailed
            or EngineFailureCode.StartTimedOut =>
            KeyboardRecoveryAction.AutomaticRetry,
        EngineFailureCode.HookInstallationConflicted =>
            KeyboardRecoveryAction.UserRetry,
        _ => KeyboardRecoveryAction.RestartApplication,
    };

    /// <summary>
    /// Unsupported commits and translation failures need no recovery, and unconfirmed cleanup
    /// forces a restart. Every other code asks the user to retry.
    /// </summary>
    public static KeyboardRecoveryAction For(RuntimeDeliveryFailureCode failure) => failure switch
    {
        RuntimeDeliveryFailureCode.CommitUnsupported
            or RuntimeDeliveryFailureCode.TranslationFailed => KeyboardRecoveryAction.None,
        RuntimeDeliveryFailureCode.CleanupUnconfirmed =>
            KeyboardRecoveryAction.RestartApplication,
        _ => KeyboardRecoveryAction.UserRetry,
    };

    /// <summary>
    /// An unsupported schema needs no action, and serialization or unexpected storage failures need
    /// a restart. Other codes fall back to a user retry.
    /// </summary>
    public static KeyboardRecoveryAction For(SettingsWriteFailureCode failure) => failure switch
    {
        SettingsWriteFailureCode.UnsupportedDocumentSchema =>
            KeyboardRecoveryAction.None,
        SettingsWriteFailureCode.SerializationFailed
            or SettingsWriteFailureCode.UnexpectedStorageFailure =>
            KeyboardRecoveryAction.RestartApplication,
        _ => KeyboardRecoveryAction.UserRetry,
    };
}
