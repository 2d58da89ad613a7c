/*
 * Five reasons for a full check; FirstUse is the default 0.
 */
namespace Mivatro.Application;

public enum FullCheckReason
{
    FirstUse,
    UserRetry,
    CandidateSelection,
    SettingsReturn,
    VoicePreflight
}
