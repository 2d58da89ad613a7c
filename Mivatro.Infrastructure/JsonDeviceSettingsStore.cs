using System.Text.Json.Nodes;
using System.Threading.Channels;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>Onboarding completion and the installation identity, kept in the shared settings document.</summary>
public sealed class JsonDeviceSettingsStore(ISettingsStore settingsStore) : IDeviceOnboardingCompletionStore, IInstallationIdentityStore
{
    private const string OnboardingCompletedPropertyName = "onboarding_completed";
    private const string AppInstanceIdPropertyName = "app_instance_id";

    private readonly ISettingsStore _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
    private readonly object _watchGate = new();
    private readonly List<Channel<DeviceOnboardingCompletionState>> _watchers = [];
    private DeviceOnboardingCompletionState _current = DeviceOnboardingCompletionState.NotLoaded();

    public DeviceOnboardingCompletionState Current => Volatile.Read(ref _current);

    public async IAsyncEnumerable<DeviceOnboardingCompletionState> WatchAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unbounded, so TryWrite never drops a state while the watcher is registered, however
        // slowly it reads.
        var channel = Channel.CreateUnbounded<DeviceOnboardingCompletionState>();
        // Registering and writing Current under the lock Publish takes means a new watcher first
        // sees the current state and misses nothing published after it.
        lock (_watchGate)
        {
            _watchers.Add(channel);
            channel.Writer.TryWrite(Current);
        }
        try
        {
            await foreach (var state in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return state;
        }
        finally
        {
            // Runs when enumeration ends or is cancelled, so Publish stops writing to channels
            // nobody reads.
            lock (_watchGate) _watchers.Remove(channel);
        }
    }

    /// <summary>A stored value that is not a boolean is repaired to the safe incomplete value.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        var completed = false;
        var damaged = false;
        var result = await _settingsStore.UpdateAsync(null, SettingsSection.Onboarding, document =>
        {
            var node = document[OnboardingCompletedPropertyName];
            // A missing property is not damage and reads as incomplete; only a present value that
            // is not a JSON boolean counts as damaged.
            damaged = node is not null && !(node is JsonValue value && value.TryGetValue(out completed));
            // Removing the bad value and returning true marks this write as a repair of the
            // onboarding section.
            if (damaged) document.Remove(OnboardingCompletedPropertyName);
            return damaged;
        }, cancellationToken).ConfigureAwait(false);
        // Revision is 0 when the result carries no snapshot.
        var revision = result.Snapshot?.DocumentRevision ?? 0;
        // A repair that could not be written still reports onboarding as incomplete, as
        // RepairPending with the failure code, not as a load failure.
        Publish(result.Kind switch
        {
            SettingsWriteResultKind.UnsupportedDocumentSchema => DeviceOnboardingCompletionState.UnsupportedDocumentSchema(),
            SettingsWriteResultKind.Failed when damaged => DeviceOnboardingCompletionState.Available(new DeviceOnboardingCompletionSnapshot(
                false, revision, DeviceOnboardingCompletionSnapshotKind.RepairPending, result.FailureCode ?? SettingsWriteFailureCode.Unknown)),
            SettingsWriteResultKind.Failed => DeviceOnboardingCompletionState.LoadFailed(result.FailureCode ?? SettingsWriteFailureCode.Unknown),
            _ when damaged => DeviceOnboardingCompletionState.Available(new DeviceOnboardingCompletionSnapshot(
                false, revision, DeviceOnboardingCompletionSnapshotKind.RecoveredPendingRepair)),
            _ => DeviceOnboardingCompletionState.Available(new DeviceOnboardingCompletionSnapshot(
                completed, revision, entryKind: completed ? DeviceOnboardingEntryKind.Resume : DeviceOnboardingEntryKind.FirstRun))
        });
    }

    public async Task<DeviceOnboardingCompletionCommitResult> MarkCompletedAsync(CancellationToken cancellationToken)
    {
        var result = await _settingsStore.UpdateAsync(null, SettingsSection.Onboarding, document =>
        {
            // Setting the flag is never a repair; when it is already true the document is
            // unchanged and the result is Committed with Changed false.
            document[OnboardingCompletedPropertyName] = true;
            return false;
        }, cancellationToken).ConfigureAwait(false);
        if (result.Kind == SettingsWriteResultKind.UnsupportedDocumentSchema)
            return DeviceOnboardingCompletionCommitResult.UnsupportedDocumentSchema();
        if (result.Kind != SettingsWriteResultKind.Committed)
            return DeviceOnboardingCompletionCommitResult.Failed(result.FailureCode ?? SettingsWriteFailureCode.Unknown);
        var revision = result.Snapshot!.DocumentRevision;
        // Published on an unchanged commit too, so watchers always end on a completed state.
        Publish(DeviceOnboardingCompletionState.Available(new DeviceOnboardingCompletionSnapshot(true, revision)));
        return DeviceOnboardingCompletionCommitResult.Committed(revision, result.Changed);
    }

    /// <summary>The identity is created once, as a GUID, and kept; a damaged value is replaced.</summary>
    public async Task<string> GetOrCreateAppInstanceIdAsync(CancellationToken cancellationToken)
    {
        string? id = null;
        var result = await _settingsStore.UpdateAsync(null, SettingsSection.Settings, document =>
        {
            var node = document[AppInstanceIdPropertyName];
            // Only a string that parses as a GUID is kept; any other string, number or object is
            // replaced by a fresh id.
            if (node is JsonValue value && value.TryGetValue(out string? stored) && Guid.TryParse(stored, out _))
            {
                id = stored;
                return false;
            }
            id = Guid.NewGuid().ToString("D");
            document[AppInstanceIdPropertyName] = id;
            // True only when an existing value was overwritten; a missing id is a first creation,
            // not a repair.
            return node is not null;
        }, cancellationToken).ConfigureAwait(false);
        // The mutation sets id even when the write fails, so the id is returned only after a
        // commit; an id that was not saved is never handed out.
        if (result.Kind != SettingsWriteResultKind.Committed || id is null)
            throw new DeviceSettingsStoreException($"The installation identity could not be saved: {result.Kind}.");
        return id;
    }

    private void Publish(DeviceOnboardingCompletionState state)
    {
        lock (_watchGate)
        {
            // Updating Current inside the lock keeps it in the same order as the states written to
            // the channels.
            Volatile.Write(ref _current, state);
            foreach (var watcher in _watchers) watcher.Writer.TryWrite(state);
        }
    }
}
