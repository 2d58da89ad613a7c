/*
 * Models keyboard configuration as record states. The base type returns null for both the trusted
 * binding set and the document revision, and each subtype overrides only the values it carries.
 */
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public abstract record KeyboardConfigurationState
{
    public virtual ShortcutBindingSet? TrustedBindingSet => null;

    public virtual long? DocumentRevision => null;
}

public sealed record KeyboardConfigurationReady(
    ShortcutBindingSet BindingSet,
    long Revision) : KeyboardConfigurationState
{
    public override ShortcutBindingSet TrustedBindingSet => BindingSet;

    public override long? DocumentRevision => Revision;
}

public sealed record KeyboardConfigurationRepairPending(
    ShortcutBindingSet BindingSet,
    long Revision,
    SettingsWriteFailureCode Failure) : KeyboardConfigurationState
{
    public override ShortcutBindingSet TrustedBindingSet => BindingSet;

    public override long? DocumentRevision => Revision;
}

/// <summary>
/// Keeps a revision but no binding set, so TrustedBindingSet stays null.
/// </summary>
public sealed record KeyboardConfigurationResetRequired(long Revision) : KeyboardConfigurationState
{
    public override long? DocumentRevision => Revision;
}

/// <summary>
/// Carries no data, so both base properties return null.
/// </summary>
public sealed record KeyboardConfigurationUnsupportedDocumentSchema : KeyboardConfigurationState;
