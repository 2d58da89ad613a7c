/*
 * Reads diagnostic health checkpoints and JSON-lines event records from a directory, validates
 * them, narrows them to what a query selects, and grades each selected operation. Read loads the
 * health files before the record files, because each record's sequence is checked against its
 * session's flushed checkpoint. It then builds per-session issues, picks matching (session,
 * operation) keys and widens them through parent, command and gesture links until a pass adds
 * nothing. Each selected group goes to Assess together with the shared and per-session issues and
 * any CommandIssues against the index from CommandIndex. Filter repeats the matching and widening
 * on an already built result instead of on files.
 */
using System.Text;
using System.Text.Json;
using Mivatro.Application;
using Mivatro.Domain;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Infrastructure;

public static class LocalDiagnosticQuery
{
    /// <summary>
    /// Narrows an existing result to operations that have at least one record meeting every set
    /// criterion. It then adds linked operations until nothing new joins, and recomputes the issues
    /// and integrity for the smaller set.
    /// </summary>
    public static DiagnosticQueryResult Filter(DiagnosticQueryResult report, DiagnosticQuery query)
    {
        // A query with every criterion null selects everything, so the report is returned as it
        // is, and issues and integrity are not recomputed.
        if (query == new DiagnosticQuery(null, null, null, null, null, null)) return report;
        // Null criteria are skipped. An operation is kept when a single record meets all set
        // criteria at once: with From and Feature both set, one record must be both late enough
        // and of that feature. OperationId matches the operation's own id or a record's parent id,
        // and Feature matches the operation's feature or the record's legacy feature.
        var selected = report.Operations.Where(o => o.Records.Any(r =>
        {
            if (query.From is { } from && r.Timestamp < from) return false;
            if (query.To is { } to && r.Timestamp > to) return false;
            if (query.SessionId is { } session && r.SessionId != session) return false;
            if (query.OperationId is { } operation && o.OperationId != operation &&
                r.Event.Context.ParentOperationId != query.OperationId) return false;
            if (query.Feature is { } feature && o.Feature != feature && r.Event.LegacyFeature != feature)
                return false;
            return query.Result is not { } result || r.Event.Kind == result;
        })).ToHashSet();
        // Fixed-point loop. Each pass rebuilds the link sets from the current selection, and the
        // loop stops once no Add returns true. It ends because the selection only grows and cannot
        // exceed report.Operations.
        bool changed;
        do
        {
            changed = false;
            var contexts = selected.SelectMany(o => o.Records)
                .Select(r => (r.SessionId, r.Event.Context))
                .ToArray();
            var ids = contexts.Select(c => c.Context.OperationId).ToHashSet();
            var parents = contexts.Select(c => c.Context.ParentOperationId).OfType<Guid>().ToHashSet();
            // Command and gesture ids are paired with their session id, so the same id in another
            // session does not link operations. The plain operation ids and parent ids above are
            // not scoped this way.
            var commands = contexts
                .Where(c => c.Context.CommandId is not null)
                .Select(c => (c.SessionId, c.Context.CommandId!.Value))
                .ToHashSet();
            var gestures = contexts
                .Where(c => c.Context.GestureId is not null)
                .Select(c => (c.SessionId, c.Context.GestureId!.Value))
                .ToHashSet();
            foreach (var operation in report.Operations)
            {
                // An operation joins if it is the parent of a selected record, or if any of its
                // records has a selected operation as parent, or shares a (session, command) or
                // (session, gesture) pair with the selection.
                if (!parents.Contains(operation.OperationId) &&
                    !operation.Records.Any(r =>
                        r.Event.Context.ParentOperationId is { } parent && ids.Contains(parent) ||
                        r.Event.Context.CommandId is { } command &&
                        commands.Contains((r.SessionId, command)) ||
                        r.Event.Context.GestureId is { } gesture &&
                        gestures.Contains((r.SessionId, gesture)))) continue;
                // HashSet.Add returns false for an operation already selected, so changed becomes
                // true only when a new operation is added.
                changed |= selected.Add(operation);
            }
        } while (changed);
        // An empty selection appends no_matching_records to the existing issues. Otherwise the
        // report's issues pass through unchanged.
        var issues = selected.Count == 0 ? report.Issues.Concat(["no_matching_records"]).ToArray() : report.Issues;
        // Any Incomplete operation makes the whole result Incomplete. Otherwise the result is
        // Complete only with no issues and no Unknown operation: one Unknown operation, or one
        // report issue, gives Unknown.
        var integrity = selected.Any(o => o.Integrity == DiagnosticIntegrity.Incomplete)
            ? DiagnosticIntegrity.Incomplete
            : issues.Length == 0 && !selected.Any(o => o.Integrity == DiagnosticIntegrity.Unknown)
                ? DiagnosticIntegrity.Complete
                : DiagnosticIntegrity.Unknown;
        return report with { Operations = selected.ToArray(), Issues = issues, Integrity = integrity };
    }

    /// <summary>
    /// Loads and grades local diagnostics. Problems are reported as issue strings in the result;
    /// the catch clauses below turn I/O, access and JSON failures into issues instead of letting
    /// them escape.
    /// </summary>
    public static DiagnosticQueryResult Read(
        string directory,
        DiagnosticQuery? query = null,
        LocalDiagnosticHealth? liveHealth = null)
    {
        // A null query applies no filter, so every loaded record is a candidate.
        query ??= new DiagnosticQuery(null, null, null, null, null, null);
        var issues = new List<string>();
        var records = new List<LocalDiagnosticRecord>();
        var health = new Dictionary<Guid, LocalDiagnosticHealth>();
        // A missing directory returns straight away with a single issue, no operations and no
        // health.
        if (!Directory.Exists(directory))
            return new(
                9,
                DiagnosticIntegrity.Unknown,
                ["directory_unavailable"],
                [],
                [],
                null);
        try
        {
        // A health file that cannot be read or parsed, or that fails the archive's health check,
        // adds an issue and is skipped; the other files are still read. A later file for the same
        // session replaces an earlier one, in enumeration order.
        foreach (var file in Directory.EnumerateFiles(directory, "health-*.json"))
        {
            try
            {
                var value = JsonSerializer.Deserialize<LocalDiagnosticHealth>(File.ReadAllText(file));
                if (value is null || !LocalDiagnosticArchive.IsSafeHealth(value)) issues.Add("health_invalid");
                else health[value.SessionId] = value;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                issues.Add("health_unreadable");
            }
        }
        // The live checkpoint replaces any file checkpoint for its session. It has to be in place
        // before records are read, since the flushed-sequence check below uses it.
        if (liveHealth is not null) health[liveHealth.SessionId] = liveHealth;
        foreach (var file in Directory.EnumerateFiles(directory, "diagnostic-*.jsonl"))
        {
            try
            {
                // Sharing read, write and delete lets the file open while other handles have it
                // open for writing or deleting.
                using var stream = new FileStream(
                    file,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // A file over 16 MiB is skipped whole, with one issue and none of its records.
                if (stream.Length > 16 * 1024 * 1024)
                {
                    issues.Add("file_too_large");
                    continue;
                }
                // The checked cast cannot overflow here, because the size test above caps the
                // length at 16 MiB.
                var bytes = new byte[checked((int)stream.Length)];
                stream.ReadExactly(bytes);
                // Only lines ended by '\n' are parsed. "a\nb" splits into ["a","b"]: "b" is
                // reported as partial_tail and never read, since the loop takes lines[..^1]. An
                // empty file splits into [""] and yields no records and no issue.
                var lines = Encoding.UTF8.GetString(bytes).Split('\n');
                if (lines[^1].Length > 0) issues.Add("partial_tail");
                foreach (var value in lines[..^1])
                {
                    // Removes a trailing '\r' so lines ending in CRLF parse the same as LF.
                    var line = value.TrimEnd('\r');
                    try
                    {
                        var record = JsonSerializer.Deserialize<LocalDiagnosticRecord>(line);
                        // A record is rejected if it is null, has no event, fails the event check,
                        // has an empty session id, or has a sequence below 1.
                        if (record is null || record.Event is null || !FileLocalDiagnostics.IsSafe(record.Event) ||
                            record.SessionId == Guid.Empty || record.Sequence < 1)
                        { issues.Add("invalid_record"); continue; }
                        // Records past their session's flushed sequence are dropped. Records of
                        // sessions with no checkpoint pass this test and are flagged
                        // health_missing later.
                        if (health.TryGetValue(record.SessionId, out var checkpoint) &&
                            record.Sequence > checkpoint.Flushed)
                        { issues.Add("uncheckpointed_tail"); continue; }
                        records.Add(record);
                    }
                    catch (JsonException)
                    {
                        issues.Add("invalid_record");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                issues.Add("file_unreadable");
            }
        }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            issues.Add("directory_unreadable");
        }
        // Per-session issues for every session seen in records or health. They are returned by
        // session and also merged into each operation of that session.
        var candidateSessionIssues = new Dictionary<Guid, List<string>>();
        foreach (var sessionId in records.Select(r => r.SessionId).Union(health.Keys))
        {
            var sessionRecords = records.Where(r => r.SessionId == sessionId).ToArray();
            var sessionIssues = new List<string>();
            candidateSessionIssues[sessionId] = sessionIssues;
            // A session with no checkpoint gets only health_missing, because every later check
            // needs the checkpoint.
            if (!health.TryGetValue(sessionId, out var checkpoint))
            { sessionIssues.Add("health_missing"); continue; }
            if (!DiagnosticPathCatalog.SupportsVersion(checkpoint.SchemaVersion))
                sessionIssues.Add("contract_unknown");
            // An unclosed checkpoint is expected only for the live session passed in.
            if (!checkpoint.Closed && (liveHealth is null || liveHealth.SessionId != sessionId))
                sessionIssues.Add("session_not_closed");
            if (checkpoint.WriteFailed || checkpoint.HealthWriteFailed) sessionIssues.Add("health_fault");
            if (checkpoint.HostDisposal is { } disposalKind &&
                disposalKind != DiagnosticKind.Completed)
                sessionIssues.Add("host_disposal_unconfirmed");
            if (checkpoint.Dropped > 0) sessionIssues.Add("records_dropped");
            if (checkpoint.Flushed != checkpoint.Accepted) sessionIssues.Add("unflushed_records");
            var values = sessionRecords.Select(r => r.Sequence).Order().ToArray();
            if (values.Distinct().Count() != values.Length) sessionIssues.Add("duplicate_sequence");
            // Sequences must run without gaps from RetainedFrom. With RetainedFrom 1 and sequences
            // 1, 2, 4, the loop expects 3 at the value 4 and records sequence_gap. Duplicates are
            // flagged above and removed before this walk.
            if (checkpoint.RetainedFrom > 1) sessionIssues.Add("outside_retention");
            var expected = checkpoint.RetainedFrom;
            foreach (var value in values.Distinct())
                if (value != expected) { sessionIssues.Add("sequence_gap"); break; }
                else expected++;
            // The highest loaded sequence must equal Flushed. With no records the default is
            // RetainedFrom - 1, so RetainedFrom 1 and Flushed 0 give no mismatch.
            if (values.LastOrDefault(checkpoint.RetainedFrom - 1) != checkpoint.Flushed)
                sessionIssues.Add("checkpoint_mismatch");
            if (sessionRecords.Any(r => r.InstanceId != checkpoint.InstanceId)) sessionIssues.Add("instance_mismatch");
            // Issues of a session that has records reach the report only through its operations. A
            // session with no records adds its issues to the report-wide list, but only when it
            // matches the query's session and its StartedAt–UpdatedAt span overlaps the From–To
            // window.
            if (sessionRecords.Length != 0) continue;
            if (query.SessionId is { } sessionFilter && sessionFilter != sessionId) continue;
            if (query.From is { } from && checkpoint.UpdatedAt < from) continue;
            if (query.To is { } to && checkpoint.StartedAt > to) continue;
            issues.AddRange(sessionIssues);
        }
        // First selection, as (session, operation) keys. Unlike Filter, OperationId is compared
        // with each record's own operation or parent id, and Feature with the record's feature or
        // legacy feature.
        var selected = records.Where(r =>
        {
            if (query.From is { } from && r.Timestamp < from) return false;
            if (query.To is { } to && r.Timestamp > to) return false;
            if (query.SessionId is { } session && r.SessionId != session) return false;
            if (query.OperationId is { } operation && r.Event.Context.OperationId != operation &&
                r.Event.Context.ParentOperationId != operation) return false;
            if (query.Feature is { } feature && r.Event.Feature != feature && r.Event.LegacyFeature != feature) return false;
            return query.Result is not { } result || r.Event.Kind == result;
        }).Select(r => (r.SessionId, r.Event.Context.OperationId)).ToHashSet();
        // Widening loop. Linked records are added: a child of a selected operation, the parent
        // named by a selected record, an operation whose id equals a selected (session, command
        // id), and any operation sharing a selected (session, gesture). It repeats until nothing
        // is added.
        bool expanded;
        do
        {
            expanded = false;
            var matches = records.Where(r => selected.Contains((r.SessionId, r.Event.Context.OperationId))).ToArray();
            var ids = matches.Select(r => r.Event.Context.OperationId).ToHashSet();
            var parents = matches.Select(r => r.Event.Context.ParentOperationId).OfType<Guid>().ToHashSet();
            var commands = matches.Where(r => r.Event.Context.CommandId is not null)
                .Select(r => (r.SessionId, r.Event.Context.CommandId!.Value)).ToHashSet();
            var gestures = matches.Where(r => r.Event.Context.GestureId is not null)
                .Select(r => (r.SessionId, r.Event.Context.GestureId!.Value)).ToHashSet();
            foreach (var record in records)
            {
                var context = record.Event.Context;
                if (context.ParentOperationId is { } parent && ids.Contains(parent) ||
                    parents.Contains(context.OperationId) ||
                    commands.Contains((record.SessionId, context.OperationId)) ||
                    context.GestureId is { } gesture && gestures.Contains((record.SessionId, gesture)))
                    expanded |= selected.Add((record.SessionId, context.OperationId));
                if (!selected.Contains((record.SessionId, context.OperationId))) continue;
                // A selected record's parent key is added even when no record for it exists. The
                // GroupBy below ignores keys without records, and the check after the loop reports
                // them.
                if (context.ParentOperationId is { } selectedParent)
                    expanded |= selected.Add((record.SessionId, selectedParent));
            }
        } while (expanded);
        // Operation ids are gathered across all sessions. A selected record whose parent appears
        // in no loaded record adds related_operation_unavailable.
        var availableOperations = records.Select(r => r.Event.Context.OperationId).ToHashSet();
        if (records.Any(r =>
            selected.Contains((r.SessionId, r.Event.Context.OperationId)) &&
            r.Event.Context.ParentOperationId is { } parentId &&
            !availableOperations.Contains(parentId)))
            issues.Add("related_operation_unavailable");
        // The command index covers all loaded records, not only the selected ones, so a command
        // outside the selection can still be resolved.
        var commandOperations = CommandIndex(records);
        // Each selected group is sorted by sequence and gets a new list of issues: the report-wide
        // issues so far, its session's issues and its command issues. The list is new for each
        // group, so what Assess adds never reaches other operations.
        var operations = records.GroupBy(r => (r.SessionId, r.Event.Context.OperationId))
            .Where(g => selected.Contains(g.Key))
            .Select(g => Assess(
                [.. g.OrderBy(r => r.Sequence)],
                [
                    .. issues,
                    .. candidateSessionIssues.GetValueOrDefault(
                        g.Key.SessionId,
                        new List<string>()),
                    .. CommandIssues(g, commandOperations)
                ])).ToArray();
        // Added after the groups are assessed, so this issue appears only in the report-wide list.
        if (operations.Length == 0) issues.Add("no_matching_records");
        // Any Incomplete operation makes the report Incomplete. Otherwise any Unknown operation or
        // any report issue gives Unknown, and only a report with neither is Complete.
        var integrity = operations.Any(o => o.Integrity == DiagnosticIntegrity.Incomplete)
            ? DiagnosticIntegrity.Incomplete
            : operations.Any(o => o.Integrity == DiagnosticIntegrity.Unknown) || issues.Count > 0
                ? DiagnosticIntegrity.Unknown
                : DiagnosticIntegrity.Complete;
        return new(
            9,
            integrity,
            issues.Distinct().ToArray(),
            operations,
            health.Values.ToArray(),
            candidateSessionIssues.ToDictionary(
                session => session.Key,
                session => session.Value.Distinct().ToArray()));
    }

    /// <summary>
    /// Grades one operation. The caller passes records sorted by sequence and never empty, since
    /// records[0] is read at once. Checks that call Fail make the operation Incomplete; other
    /// issues leave it Unknown at worst. The passed list is changed in place.
    /// </summary>
    internal static DiagnosticOperationReport Assess(LocalDiagnosticRecord[] records, List<string> issues)
    {
        var first = records[0];
        // Records at stage None describe the operation as a whole. Their start records and
        // terminal records set the status and the checks on start and end order.
        var entries = records.Where(r => r.Event.Stage == DiagnosticStage.None).ToArray();
        var starts = entries.Where(r => r.Event.Kind == DiagnosticKind.Started).ToArray();
        var invoke = entries.Where(r => DiagnosticPathCatalog.IsTerminal(r.Event.Kind)).ToArray();
        // Dropped, gapped or duplicated sequences from the session already make the operation
        // Incomplete before any check runs.
        bool invalid = issues.Any(i => i is "records_dropped" or "sequence_gap" or "duplicate_sequence");
        void Fail(string issue)
        {
            issues.Add(issue);
            invalid = true;
        }
        // If any record has a schema version the catalog does not support, no other check runs and
        // the status is "Unknown".
        if (records.Any(r => !DiagnosticPathCatalog.SupportsVersion(r.SchemaVersion)))
        {
            issues.Add("contract_unknown");
            return new(
                first.SessionId,
                first.Event.Context.OperationId,
                first.Event.Feature,
                "Unknown",
                invalid ? DiagnosticIntegrity.Incomplete : DiagnosticIntegrity.Unknown,
                issues.Distinct().ToArray(),
                records);
        }
        // A feature with no contract is flagged and skips all path checks; only the status and the
        // unfinished test below still apply.
        if (!DiagnosticPathCatalog.Contracts.TryGetValue(
                first.Event.Feature,
                out var contract)) issues.Add("path_unknown");
        else
        {
            // The context of the first start record defines the path; if there is no start, the
            // first record's context is used.
            var context = starts.FirstOrDefault()?.Event.Context ?? first.Event.Context;
            if (!DiagnosticPathCatalog.IsKnownPath(first.Event.Feature, context)) issues.Add("path_unknown");
            if (records.Any(r => r.Event.Feature != first.Event.Feature)) issues.Add("feature_identity_mismatch");
            bool overlayDismiss =
                first.Event.Feature == DiagnosticFeature.Voice && context.Action == DiagnosticAction.OverlayDismiss;
            // A single Rejected terminal carrying this reason and dismiss outcome marks a dismiss
            // rejected after losing authority.
            bool rejectedOverlayDismiss =
                invoke.Length == 1 &&
                invoke[0].Event.Kind == DiagnosticKind.Rejected &&
                invoke[0].Event.Keyboard is
                {
                    Reason: KeyboardRejectionReason.OverlayAuthorityLost,
                    DismissOutcome: OverlayDismissOutcome.RetainedTrusted
                };
            // Because && binds tighter than ||, the rejected-dismiss case waives only the
            // target-generation requirement. Schema below 6, any command id or sequence, a missing
            // or empty gesture, or a generation not above 0 still flag dismiss_identity_missing.
            if (overlayDismiss && (
                    records.Any(r => r.SchemaVersion < 6) ||
                    context.CommandId is not null ||
                    context.CommandSequence is not null ||
                    context.GestureId is not { } dismissGesture || dismissGesture == Guid.Empty ||
                    context.Generation is not > 0 ||
                    first.Event.Keyboard?.Target is not
                    {
                        RegistrationGeneration: > 0,
                        PresentationGeneration: > 0
                    } && !rejectedOverlayDismiss))
                issues.Add("dismiss_identity_missing");
            if (overlayDismiss)
            {
                // Every record must share the path context and keyboard details equal to the first
                // record's apart from Reason and DismissOutcome. Any checks records[0] first, so a
                // null keyboard on the first record returns true before the null-forgiving access
                // is reached.
                if (records.Any(r =>
                        r.Event.Context != context ||
                        r.Event.Keyboard == null ||
                        r.Event.Keyboard with
                        {
                            Reason = first.Event.Keyboard!.Reason,
                            DismissOutcome = first.Event.Keyboard.DismissOutcome
                        } != first.Event.Keyboard))
                    issues.Add("dismiss_identity_mismatch");
                // A dismiss that completes without CleanCommit, or any terminal with
                // UnsafePreCommit, makes the operation Incomplete.
                if (invoke.Any(r =>
                        r.Event.Kind == DiagnosticKind.Completed &&
                        r.Event.Keyboard?.DismissOutcome != OverlayDismissOutcome.CleanCommit))
                    Fail("dismiss_commit_missing");
                if (invoke.Any(r =>
                        r.Event.Keyboard?.DismissOutcome == OverlayDismissOutcome.UnsafePreCommit))
                    Fail("dismiss_result_missing");
            }
            // Voice commands that are not dismisses and do not enter at Composition must use their
            // own operation id as command id. They also need a non-empty gesture, a command
            // sequence above 0 and a generation of 0 or more.
            if (first.Event.Feature == DiagnosticFeature.Voice &&
                !overlayDismiss &&
                context.EntryStage != DiagnosticStage.Composition)
            {
                if (context.CommandId != context.OperationId ||
                    context.GestureId is not { } commandGesture || commandGesture == Guid.Empty ||
                    context.CommandSequence is not > 0 || context.Generation is not >= 0)
                    issues.Add("command_identity_missing");
            }
            if (first.Event.Feature == DiagnosticFeature.Keyboard)
            {
                if (context.OwnerGeneration is not > 0) issues.Add("owner_identity_missing");
                if (context.GestureId is not { } keyboardGesture || keyboardGesture == Guid.Empty)
                    issues.Add("gesture_identity_missing");
                // The code of the first start record selects the keyboard branch. With no start
                // record the code is null, so path_branch_unknown is added.
                var code = starts.FirstOrDefault()?.Event.Code;
                if (code is not (DiagnosticCode.Accepted or DiagnosticCode.Committed or
                    DiagnosticCode.URLTemplateRejected)) issues.Add("path_branch_unknown");
                if (invoke.Any(r => r.Event.Kind == DiagnosticKind.Completed &&
                        r.Event.Reason is not (DiagnosticReason.Succeeded or DiagnosticReason.UrlOpened or
                            DiagnosticReason.UrlCopied)))
                    issues.Add("voice_result_path_unknown");
                // Once a terminal exists and the branch was Accepted or URLTemplateRejected, or
                // the operation completed, a Composition Linked record with the same gesture must
                // be present.
                if (invoke.Length != 0 &&
                    (code is DiagnosticCode.Accepted or DiagnosticCode.URLTemplateRejected ||
                     invoke.Any(r => r.Event.Kind == DiagnosticKind.Completed)) &&
                    !records.Any(r => r.Event.Stage == DiagnosticStage.Composition &&
                        r.Event.Kind == DiagnosticKind.Linked &&
                        r.Event.Context.GestureId == context.GestureId))
                    Fail("candidate_link_missing");
                // Only records that carry an owner generation are compared, so records without one
                // never cause a mismatch.
                if (records.Any(r => r.Event.Context.OwnerGeneration is { } owner && owner != context.OwnerGeneration))
                    issues.Add("owner_identity_mismatch");
                // Clipboard and OpenUrl records other than Observed must carry a generation.
                if (records.Any(r => r.Event.Stage is DiagnosticStage.Clipboard or DiagnosticStage.OpenUrl &&
                        r.Event.Kind != DiagnosticKind.Observed &&
                        r.Event.Context.Generation is null))
                    issues.Add("stage_identity_missing");
            }
            // These structural checks run whether or not the operation finished. A missing start
            // with a terminal present fails, but having neither is only an issue.
            if (records.Any(r => !contract.AllowedStages.Contains(r.Event.Stage))) Fail("stage_not_allowed");
            if (invoke.Length > 1) Fail("duplicate_terminal");
            if (starts.Length > 1) Fail("duplicate_start");
            if (invoke.Length != 0 && starts.Length == 0) Fail("start_missing");
            if (starts.Length == 0 && invoke.Length == 0) issues.Add("path_unidentified");
            if (starts.Length == 1 && invoke.Length == 1 && starts[0].Sequence >= invoke[0].Sequence)
                Fail("terminal_before_start");
            // The checks below need exactly one terminal; with zero or several the status is
            // already settled.
            if (invoke.Length == 1)
            {
                var end = invoke[0];
                if (first.Event.Feature is DiagnosticFeature.Application or DiagnosticFeature.Keyboard
                    && !records.Any(r => r.Event.Stage == DiagnosticStage.Cleanup &&
                        DiagnosticPathCatalog.IsTerminal(r.Event.Kind)))
                    Fail("required_missing:Cleanup");
                // Any ending other than Completed must give a reason.
                if (end.Event.Kind != DiagnosticKind.Completed && end.Event.Reason == DiagnosticReason.None)
                    Fail("end_reason_missing");
                // A path that enters at a given stage needs both a start and a terminal record at
                // that stage.
                if (context.EntryStage is { } entryStage && entryStage != DiagnosticStage.None)
                {
                    if (!records.Any(r => r.Event.Stage == entryStage && r.Event.Kind == DiagnosticKind.Started))
                        Fail($"stage_start_missing:{entryStage}");
                    if (!records.Any(r => r.Event.Stage == entryStage &&
                            DiagnosticPathCatalog.IsTerminal(r.Event.Kind)))
                        Fail($"required_missing:{entryStage}");
                }
                // A failed or timed-out ending must be matched by a failing record at a real
                // stage, except for a VoiceSettings Test.
                if (end.Event.Kind is DiagnosticKind.Failed or DiagnosticKind.TimedOut &&
                    (first.Event.Feature != DiagnosticFeature.VoiceSettings ||
                     context.Action != DiagnosticAction.Test) &&
                    !records.Any(r => r.Event.Stage != DiagnosticStage.None &&
                        r.Event.Kind is DiagnosticKind.Failed or DiagnosticKind.TimedOut or DiagnosticKind.Rejected))
                    Fail("failure_stage_missing");
                // Stage starts are grouped by stage, generation and code, and each start needs a
                // terminal with the same key before the next start. Starts at 3 and 7 with a
                // single terminal at 9 fail for the start at 3.
                foreach (var value in records.Where(r =>
                        r.Event.Stage != DiagnosticStage.None &&
                        r.Event.Kind == DiagnosticKind.Started)
                    .GroupBy(r => (r.Event.Stage, r.Event.Context.Generation, r.Event.Code)))
                {
                    var stageStarts = value.OrderBy(r => r.Sequence).ToArray();
                    for (var index = 0; index < stageStarts.Length; index++)
                    {
                        if (!records.Any(r => r.Event.Stage == value.Key.Item1 &&
                            r.Event.Context.Generation == value.Key.Item2 &&
                            r.Event.Code == value.Key.Item3 &&
                            DiagnosticPathCatalog.IsTerminal(r.Event.Kind) &&
                            r.Sequence > stageStarts[index].Sequence &&
                            (index + 1 == stageStarts.Length || r.Sequence < stageStarts[index + 1].Sequence)))
                            Fail($"stage_unfinished:{value.Key.Item1}");
                    }
                }
                // Checks that apply only when the operation completed.
                if (end.Event.Kind == DiagnosticKind.Completed)
                {
                    if (first.Event.Feature == DiagnosticFeature.History &&
                        context.Action == DiagnosticAction.HistoryRetry &&
                        !records.Any(r => r.Event.Stage == DiagnosticStage.HistoryRetryRequest &&
                            r.Event.Code == DiagnosticCode.HistoryRetryRequested &&
                            DiagnosticPathCatalog.IsTerminal(r.Event.Kind)))
                        Fail("required_missing:HistoryRetryRequest");
                    if (first.Event.Feature == DiagnosticFeature.Keyboard)
                    {
                        // A completed keyboard operation must have started or skipped each of
                        // these three stages.
                        DiagnosticStage[] requiredStarts =
                            [DiagnosticStage.Inserted, DiagnosticStage.Clipboard, DiagnosticStage.OpenUrl];
                        foreach (var requiredStart in requiredStarts)
                            if (!records.Any(r => r.Event.Stage == requiredStart &&
                                    r.Event.Kind is DiagnosticKind.Started or DiagnosticKind.Skipped))
                                Fail($"stage_start_missing:{requiredStart}");
                    }
                    // When the catalog lists branch selectors, exactly one Observed record must
                    // pick the branch: none is an issue, more than one is a failure.
                    var selectors = DiagnosticPathCatalog.BranchSelectors(first.Event.Feature, context.Action);
                    if (selectors.Length != 0)
                    {
                        var branchCount = records.Count(r => r.Event.Kind == DiagnosticKind.Observed &&
                            selectors.Contains(r.Event.Code));
                        if (branchCount == 0) issues.Add("path_branch_unknown");
                        if (branchCount > 1) Fail("path_branch_ambiguous");
                    }
                    // Stricter than the entry check above: on success the entry stage must end
                    // Completed or Skipped, not just reach any terminal.
                    if (starts.FirstOrDefault()?.Event.Context.EntryStage is { } entry &&
                        entry != DiagnosticStage.None &&
                        !records.Any(r => r.Event.Stage == entry &&
                            r.Event.Kind is DiagnosticKind.Completed or DiagnosticKind.Skipped))
                        Fail($"required_missing:{entry}");
                    // Dismisses waive the contract's fixed success stages, but the path-specific
                    // stages below still apply.
                    DiagnosticStage[] requiredStages = overlayDismiss
                        ? []
                        : contract.SuccessRequirements;
                    foreach (var stage in requiredStages)
                        if (!records.Any(r => r.Event.Stage == stage &&
                                DiagnosticPathCatalog.IsTerminal(r.Event.Kind)))
                            Fail($"required_missing:{stage}");
                    foreach (var stage in DiagnosticPathCatalog.RequiredForSuccess(
                        first.Event.Feature,
                        starts.FirstOrDefault()?.Event.Context ?? first.Event.Context,
                        records.Select(r => r.Event).ToArray()))
                        if (!records.Any(r => r.Event.Stage == stage &&
                                DiagnosticPathCatalog.IsTerminal(r.Event.Kind)))
                            Fail($"required_missing:{stage}");
                }
                // Each acquired audio, hook or overlay resource needs a later Cleanup terminal
                // with the same code, even when the operation failed.
                foreach (var acquired in records.Where(r =>
                    r.Event.Stage == DiagnosticStage.ResourcesAcquired &&
                    r.Event.Kind == DiagnosticKind.Observed &&
                    r.Event.Code is DiagnosticCode.AudioCapture or DiagnosticCode.KeyboardHook or
                        DiagnosticCode.OverlayWindow))
                    if (!records.Any(r => r.Event.Stage == DiagnosticStage.Cleanup &&
                        r.Event.Code == acquired.Event.Code &&
                        DiagnosticPathCatalog.IsTerminal(r.Event.Kind) &&
                        r.Sequence > acquired.Sequence))
                        Fail($"resource_cleanup_missing:{acquired.Event.Code}");
                if (first.Event.Feature == DiagnosticFeature.Keyboard)
                {
                    // For each connection generation the catalog says must be closed, a close
                    // request start, a terminal result and an acknowledgement are required.
                    foreach (var generation in DiagnosticPathCatalog.ConnectionsRequiringClose(
                        records.Select(r => r.Event)))
                    {
                        var sessionRecords = records.Where(r =>
                            r.Event.Stage == DiagnosticStage.SessionClose &&
                            r.Event.Code == DiagnosticCode.CloseRequested &&
                            r.Event.Context.Generation == generation).ToArray();
                        if (!sessionRecords.Any(r => r.Event.Kind == DiagnosticKind.Started))
                            Fail("required_missing:CloseRequested");
                        // The last terminal counts as the result and the first Observed acceptance
                        // as the acknowledgement. The acknowledgement must come after the result:
                        // a result at 10 and an acknowledgement at 8 is a causal violation.
                        var result = sessionRecords.LastOrDefault(r =>
                            DiagnosticPathCatalog.IsTerminal(r.Event.Kind));
                        if (result is null) Fail("required_missing:CloseResult");
                        var acknowledgement = records.FirstOrDefault(r =>
                            r.Event.Stage == DiagnosticStage.SessionClose &&
                            r.Event.Kind == DiagnosticKind.Observed &&
                            r.Event.Context.Generation == generation &&
                            r.Event.Code is DiagnosticCode.CloseAccepted or DiagnosticCode.CloseCooperative);
                        if (acknowledgement is null) Fail("required_missing:CloseAcknowledgement");
                        else if (result is not null && acknowledgement.Sequence <= result.Sequence)
                            Fail($"causal_violation:CloseResult:CloseAcknowledgement");
                    }
                    if (end.Event.Kind == DiagnosticKind.Completed &&
                        !records.Any(r => r.Event.Stage == DiagnosticStage.Barrier &&
                            r.Event.Kind == DiagnosticKind.Started))
                        Fail("required_missing:BarrierStart");
                    // Each barrier start needs a later completed delivery and a later barrier
                    // completion with the same generation, with the release after the delivery. A
                    // barrier start with no generation matches records that also have none.
                    foreach (var barrier in records.Where(r =>
                        r.Event.Stage == DiagnosticStage.Barrier &&
                        r.Event.Kind == DiagnosticKind.Started))
                    {
                        if (barrier.Event.Context.Generation is null) issues.Add("barrier_identity_missing");
                        var acknowledgement = records.FirstOrDefault(r =>
                            r.Event.Stage == DiagnosticStage.Delivery &&
                            r.Event.Kind == DiagnosticKind.Completed &&
                            r.Event.Context.Generation == barrier.Event.Context.Generation &&
                            r.Sequence > barrier.Sequence);
                        var release = records.FirstOrDefault(r =>
                            r.Event.Stage == DiagnosticStage.Barrier &&
                            r.Event.Kind == DiagnosticKind.Completed &&
                            r.Event.Context.Generation == barrier.Event.Context.Generation &&
                            r.Sequence > barrier.Sequence);
                        if (release is null) Fail("required_missing:BarrierRelease");
                        if (acknowledgement is null) Fail("required_missing:BarrierDeliveryResult");
                        else if (release is not null && release.Sequence <= acknowledgement.Sequence)
                            Fail("causal_violation:Delivery:BarrierRelease");
                    }
                }
                // For each causal edge, every record that matches its after side needs an earlier
                // terminal at the before stage. Generations must also match when the edge asks for
                // it.
                foreach (var edge in contract.CausalEdges
                    .Concat(DiagnosticPathCatalog.PathEdges(first.Event.Feature, context)))
                    foreach (var after in records.Where(r => edge.MatchesAfter(r.Event)))
                        if (!records.Any(before =>
                            before.Event.Stage == edge.Before &&
                            DiagnosticPathCatalog.IsTerminal(before.Event.Kind) &&
                            before.Sequence < after.Sequence &&
                            (!edge.MatchGeneration || before.Event.Context.Generation == after.Event.Context.Generation)))
                            Fail($"causal_violation:{edge.Before}:{edge.After}");
                // A fallback start needs a reason and a later terminal in the same stage.
                foreach (var fallback in records.Where(r =>
                    r.Event.Kind == DiagnosticKind.UnavailableFallbackStarted))
                    if (fallback.Event.Reason == DiagnosticReason.None ||
                        !records.Any(r => r.Event.Stage == fallback.Event.Stage &&
                            r.Sequence > fallback.Sequence &&
                            DiagnosticPathCatalog.IsTerminal(r.Event.Kind)))
                        Fail("fallback_unfinished");
                // A skip passes without asking the catalog only in a dismiss whose outcome is
                // AlreadyDismissed or NotPresented and whose reason is not None. Every other skip
                // must be allowed by CanSkip.
                if (records.Any(r =>
                    r.Event.Kind == DiagnosticKind.Skipped &&
                    (!(overlayDismiss &&
                       r.Event.Keyboard?.DismissOutcome is OverlayDismissOutcome.AlreadyDismissed or
                           OverlayDismissOutcome.NotPresented) ||
                     r.Event.Reason == DiagnosticReason.None) &&
                    !DiagnosticPathCatalog.CanSkip(r.Event.Feature, r.Event.Stage, r.Event.Reason)))
                    Fail("skip_reason_invalid");
            }
        }
        // One terminal gives its kind name as the status, such as "Completed". No terminal with a
        // single start gives "InProgress", and anything else gives "Unknown".
        var status = invoke.Length == 1
            ? invoke[0].Event.Kind.ToString()
            : invoke.Length == 0 && starts.Length == 1 ? "InProgress" : "Unknown";
        // An operation with no terminal is flagged but not failed, so at worst it is Unknown
        // unless another check failed.
        if (invoke.Length == 0) issues.Add("operation_unfinished");
        return new(first.SessionId, first.Event.Context.OperationId, first.Event.Feature, status,
            invalid ? DiagnosticIntegrity.Incomplete : issues.Count > 0 ? DiagnosticIntegrity.Unknown : DiagnosticIntegrity.Complete,
            issues.Distinct().ToArray(), records);
    }

    /// <summary>
    /// Indexes Voice operations by session and operation id, from their operation-level start
    /// records. If an operation has several starts, the context of the first one in input order is
    /// kept.
    /// </summary>
    internal static Dictionary<(Guid SessionId, Guid OperationId), DiagnosticContext> CommandIndex(
        IEnumerable<LocalDiagnosticRecord> records)
        => records.Where(r => r.Event.Feature == DiagnosticFeature.Voice &&
                r.Event.Stage == DiagnosticStage.None && r.Event.Kind == DiagnosticKind.Started)
            .GroupBy(r => (r.SessionId, r.Event.Context.OperationId))
            .ToDictionary(g => g.Key, g => g.First().Event.Context);

    /// <summary>
    /// Lazily yields at most one issue per record that names a command. The command must be indexed
    /// for the same session, a gesture on the record must match the command's gesture, and
    /// Coordinator records must also match its generation and command sequence. Repeats are removed
    /// later by Distinct.
    /// </summary>
    internal static IEnumerable<string> CommandIssues(
        IEnumerable<LocalDiagnosticRecord> records,
        IReadOnlyDictionary<(Guid SessionId, Guid OperationId), DiagnosticContext> commands)
    {
        foreach (var record in records)
        {
            var context = record.Event.Context;
            if (context.CommandId is not { } commandId) continue;
            if (!commands.TryGetValue((record.SessionId, commandId), out var command)) yield return "related_command_unavailable";
            else if (context.GestureId is { } gesture && gesture != command.GestureId) yield return "command_identity_mismatch";
            else if (record.Event.Stage == DiagnosticStage.Coordinator &&
                (context.Generation != command.Generation ||
                 context.CommandSequence != command.CommandSequence)) yield return "command_identity_mismatch";
        }
    }
}
