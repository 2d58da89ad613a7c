namespace Mivatro.Application;

/// <summary>
/// Answer to confirming a captured shortcut; Requested means the commit is under way and its
/// success arrives as the session's completion.
/// </summary>
public enum KeyboardCaptureCommitResult
{
    Requested,
    Cancelled,
    Busy,
    InvalidCandidate,
    InvalidRequest
}
