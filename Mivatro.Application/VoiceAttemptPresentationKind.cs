namespace Mivatro.Application;

/// <summary>
/// With a single member, the default value of this enum is Prepared.
/// </summary>
public enum VoiceAttemptPresentationKind
{
    Prepared
}
