using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>Storage capability plus whether this storage may write new history.</summary>
public sealed record HistoryStorageStatus(
    HistoryStorageCapability Capability,
    bool CanSaveNewHistory,
    string FailureCode);
