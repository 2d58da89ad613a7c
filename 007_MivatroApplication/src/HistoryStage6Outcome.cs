namespace Mivatro.Application;

/// <summary>
/// The default is Success, the first member.
/// </summary>
public enum HistoryStage6Outcome
{
    Success,
    Cancelled,
    Failed
}
