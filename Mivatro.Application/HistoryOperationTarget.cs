namespace Mivatro.Application;

/// <summary>
/// One history record as the caller last saw it; ExpectedRowVersion lets the store refuse a record
/// that changed since then.
/// </summary>
public readonly record struct HistoryOperationTarget(HistoryRecordId RecordId, long ExpectedRowVersion);
