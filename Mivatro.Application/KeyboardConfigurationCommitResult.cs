/*
 * Reports a commit's kind, resulting configuration and apply result; the write and validation
 * failure codes default to null.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Application;

public sealed record KeyboardConfigurationCommitResult(
    KeyboardConfigurationCommitKind Kind,
    KeyboardConfigurationState Configuration,
    KeyboardConfigurationApplyResult ApplyResult,
    SettingsWriteFailureCode? WriteFailure = null,
    BindingRejectionCode? ValidationFailure = null);
