namespace Mivatro.Application;

public enum DeviceOnboardingCompletionCommitKind
{
    Committed,
    Failed,
    UnsupportedDocumentSchema
}
