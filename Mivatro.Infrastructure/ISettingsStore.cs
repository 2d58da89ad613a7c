using System.Text.Json.Nodes;

namespace Mivatro.Infrastructure;

/// <summary>
/// The one portable settings document; every section store reads and writes through it.
/// </summary>
public interface ISettingsStore
{
    Task<SettingsDocumentSnapshot> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the mutation on a copy of the document and commits it against the expected revision;
    /// a null revision commits against whatever revision is current.
    /// </summary>
    Task<SettingsWriteResult> UpdateAsync(
        long? expectedDocumentRevision,
        SettingsSection section,
        Func<JsonObject, bool> mutate,
        CancellationToken cancellationToken = default);
}
