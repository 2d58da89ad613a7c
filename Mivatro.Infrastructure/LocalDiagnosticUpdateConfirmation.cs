/*
 * Checks whether the running app version matches the version carried by the latest update handoff
 * from an earlier session, and records the result. It reads LocalDiagnostics records and takes the
 * newest UpdateHandoffProcessStarted record whose operation, in another session, completed its
 * UpdateHandoff stage. If a completed StatusConfirm already names that handoff as parent, it
 * stops. Otherwise it opens a StatusConfirm operation under the handoff, logs the running version
 * as a checkpoint, and finishes completed or failed. Any exception is logged as a failed
 * StatusConfirm operation with no parent.
 */
using Mivatro.Application;

namespace Mivatro.Infrastructure;

internal static class LocalDiagnosticUpdateConfirmation
{
    internal static void RecordPreviousHandoff(FileLocalDiagnostics logs)
    {
        try
        {
            var directory = logs.DirectoryPath;
            var result = LocalDiagnosticQuery.Read(directory, new DiagnosticQuery(
                To: logs.Health.StartedAt.AddTicks(-1),
                Feature: DiagnosticFeature.LocalDiagnostics));
            var handoff = result.Operations
                .Where(o => o.SessionId != logs.SessionId
                    && o.Records.Any(r => r.Event.Stage == DiagnosticStage.UpdateHandoff && r.Event.Kind == DiagnosticKind.OperationCompleted))
                .SelectMany(o => o.Records)
                .Where(r => r.Event.Code == DiagnosticCode.UpdateHandoffProcessStarted)
                .MaxBy(r => r.Timestamp);
            if (handoff is null)
            {
                return;
            }

            // A completed StatusConfirm child of this handoff means the handoff was already
            // confirmed, so nothing is logged again.
            var current = result.Operations.Any(o => o.Records.Any(r =>
                r.Event.Context.ParentOperationId == handoff.Event.Context.OperationId
                && r.Event.Stage == DiagnosticStage.StatusConfirm
                && r.Event.Kind == DiagnosticKind.OperationCompleted));
            if (current)
            {
                return;
            }

            using var operation = new LocalDiagnosticOperation(
                logs,
                DiagnosticFeature.LocalDiagnostics,
                DiagnosticStage.StatusConfirm,
                parent: handoff.Event.Context.OperationId,
                action: DiagnosticAction.DiagnosticCleanup);
            var parsed = Version.TryParse(logs.Health.AppVersion, out var actual);
            logs.Record(new LocalDiagnosticEvent(
                DiagnosticFeature.LocalDiagnostics,
                DiagnosticStage.StatusConfirm,
                DiagnosticKind.Checkpoint,
                operation.Context,
                Reason: DiagnosticReason.None,
                Code: DiagnosticCode.UpdateStatusProcessCompleted,
                Version: parsed ? actual!.ToString() : null));
            // Version.TryParse leaves a missing build or revision as -1, which is treated as 0, so
            // 1.2 matches 1.2.0.0. A null or unparseable handoff version fails the check.
            var confirmed = actual is not null && Version.TryParse(handoff.Event.Version, out var candidate)
                && actual.Major == candidate.Major
                && actual.Minor == candidate.Minor
                && Math.Max(0, actual.Build) == Math.Max(0, candidate.Build)
                && Math.Max(0, actual.Revision) == Math.Max(0, candidate.Revision);
            operation.Finish(confirmed ? DiagnosticKind.OperationCompleted : DiagnosticKind.OperationFailed, confirmed ? DiagnosticReason.None : DiagnosticReason.VerificationFailed);
        }
        catch (Exception)
        {
            using var operation = new LocalDiagnosticOperation(logs, DiagnosticFeature.LocalDiagnostics, DiagnosticStage.StatusConfirm, action: DiagnosticAction.DiagnosticCleanup);
            operation.Finish(DiagnosticKind.OperationFailed, DiagnosticReason.VerificationFailed);
        }
    }
}
