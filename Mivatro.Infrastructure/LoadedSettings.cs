/*
 * Records how a settings load or a settings write ended, and holds a snapshot with a private deep
 * copy of the settings JSON document. Load and write results can only be built through static
 * factories, which decide which of section, failure code, changed flag and snapshot each kind
 * carries; fields a factory does not set stay null or false. Every write result carries a
 * snapshot, so a caller gets the current document and its revision even after a stale, invalid or
 * failed write. The snapshot clones the document when it is built and again on each copy request,
 * so neither the source object nor any handed-out copy can alter it.
 */
using Mivatro.Application;
using System.Text.Json.Nodes;

namespace Mivatro.Infrastructure;

/// <summary>
/// Describes a settings load or mutation-baseline outcome. Repair outcomes also identify the
/// recovered section and failure code.
/// </summary>
public sealed record SettingsLoadResult
{
    /// <summary>
    /// Only the factories below call this, so a result never pairs a kind with a section or failure
    /// code that the factory does not set.
    /// </summary>
    private SettingsLoadResult(
        SettingsLoadResultKind kind,
        SettingsSection? section = null,
        SettingsWriteFailureCode? failureCode = null)
    {
        Kind = kind;
        Section = section;
        FailureCode = failureCode;
    }

    public SettingsLoadResultKind Kind { get; }

    public SettingsSection? Section { get; }

    public SettingsWriteFailureCode? FailureCode { get; }

    public static SettingsLoadResult Loaded()
        => new(SettingsLoadResultKind.Loaded);

    public static SettingsLoadResult DocumentRecovered()
        => new(SettingsLoadResultKind.DocumentRecovered);

    public static SettingsLoadResult SectionRecovered(SettingsSection section)
        => new(SettingsLoadResultKind.SectionRecovered, section);

    /// <summary>
    /// RepairPending is the only load kind that also carries a failure code.
    /// </summary>
    public static SettingsLoadResult RepairPending(
        SettingsSection section,
        SettingsWriteFailureCode failureCode)
        => new(SettingsLoadResultKind.RepairPending, section, failureCode);

    /// <summary>
    /// The section is fixed to Keyboard here, because this factory takes no section argument.
    /// </summary>
    public static SettingsLoadResult ResetRequired()
        => new(SettingsLoadResultKind.ResetRequired, SettingsSection.Keyboard);

    public static SettingsLoadResult UnsupportedDocumentSchema()
        => new(SettingsLoadResultKind.UnsupportedDocumentSchema);
}

/// <summary>
/// An immutable deep copy of the complete settings document.
/// </summary>
public sealed class SettingsDocumentSnapshot
{
    private readonly JsonObject _document;

    internal SettingsDocumentSnapshot(
        JsonObject document,
        long documentRevision,
        SettingsLoadResult loadResult)
    {
        // Cloning detaches the snapshot from the caller's object, so later edits to that object do
        // not show up here.
        _document = document.DeepClone().AsObject();
        DocumentRevision = documentRevision;
        LoadResult = loadResult;
    }

    /// <summary>
    /// Revision of the baseline document.
    /// </summary>
    public long DocumentRevision { get; }

    /// <summary>
    /// Describes how the load succeeded, including recovery and repair outcomes.
    /// </summary>
    public SettingsLoadResult LoadResult { get; }

    /// <summary>
    /// Each call returns a new clone, so a caller can edit the result without changing the snapshot
    /// or earlier copies.
    /// </summary>
    public JsonObject CreateDocumentCopy()
        => _document.DeepClone().AsObject();
}

public sealed record SettingsWriteResult
{
    private SettingsWriteResult(
        SettingsWriteResultKind kind,
        bool changed = false,
        SettingsDocumentSnapshot? snapshot = null,
        SettingsWriteFailureCode? failureCode = null)
    {
        Kind = kind;
        Changed = changed;
        Snapshot = snapshot;
        FailureCode = failureCode;
    }

    public SettingsWriteResultKind Kind { get; }

    public bool Changed { get; }

    public SettingsDocumentSnapshot? Snapshot { get; }

    public SettingsWriteFailureCode? FailureCode { get; }

    public static SettingsWriteResult Committed(bool changed, SettingsDocumentSnapshot snapshot)
        => new(SettingsWriteResultKind.Committed, changed, snapshot);

    /// <summary>
    /// Stale and validation results leave Changed false and FailureCode null; only Failed and
    /// UnsupportedDocumentSchema set a failure code.
    /// </summary>
    public static SettingsWriteResult StaleRevision(SettingsDocumentSnapshot snapshot)
        => new(SettingsWriteResultKind.StaleRevision, snapshot: snapshot);

    public static SettingsWriteResult ValidationFailed(SettingsDocumentSnapshot snapshot)
        => new(SettingsWriteResultKind.ValidationFailed, snapshot: snapshot);

    public static SettingsWriteResult Failed(
        SettingsWriteFailureCode failureCode,
        SettingsDocumentSnapshot snapshot)
        => new(SettingsWriteResultKind.Failed, snapshot: snapshot, failureCode: failureCode);

    /// <summary>
    /// The failure code is set as well as the kind, so callers that check only FailureCode still
    /// see the cause.
    /// </summary>
    public static SettingsWriteResult UnsupportedDocumentSchema(SettingsDocumentSnapshot snapshot)
        => new(
            SettingsWriteResultKind.UnsupportedDocumentSchema,
            snapshot: snapshot,
            failureCode: SettingsWriteFailureCode.UnsupportedDocumentSchema);
}
