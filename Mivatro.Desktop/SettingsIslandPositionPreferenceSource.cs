/*
 * Holds the current island position preference, seeds it once from stored settings, and pushes
 * changes to any number of watchers. The constructor starts the load, and WatchAsync waits for it
 * before registering an unbounded channel and sending the current value into it. Apply and the
 * load both update the shared value under one lock, copy the subscriber list, and write to the
 * channels outside that lock. Once Apply has been called, a load that completes afterwards leaves
 * the value alone.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Application;
using Mivatro.Infrastructure;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal sealed class SettingsIslandPositionPreferenceSource :
    IIslandPositionPreferenceSource,
    ISettingsIslandPositionPreferenceController
{
    private readonly object _gate = new();
    private readonly Dictionary<long, Channel<IslandPositionPreference>> _subscribers = [];
    private readonly Task _initialization;
    private IslandPositionPreference _current;
    /// <summary>
    /// Set by Apply even when the value does not change, so a load that finishes later cannot
    /// overwrite the user's choice.
    /// </summary>
    private bool _explicitlyApplied;
    private long _nextSubscriberId;

    public SettingsIslandPositionPreferenceSource(
        ISettingsPreferencesStore preferencesStore)
    {
        ArgumentNullException.ThrowIfNull(preferencesStore);
        _initialization = LoadInitialPreferenceAsync(preferencesStore);
    }

    public Task Initialization => _initialization;

    public IslandPositionPreference Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public void Apply(RecordingIndicatorPosition position)
    {
        var preference = position switch
        {
            RecordingIndicatorPosition.Bottom =>
                IslandPositionPreference.Bottom,
            RecordingIndicatorPosition.Top =>
                IslandPositionPreference.Top,
            _ => IslandPositionPreference.Automatic
        };
        ApplyValue(preference, explicitlyApplied: true);
    }

    private void ApplyValue(
        IslandPositionPreference next,
        bool explicitlyApplied)
    {
        Channel<IslandPositionPreference>[] subscribers;
        lock (_gate)
        {
            if (explicitlyApplied)
            {
                _explicitlyApplied = true;
            }

            // Equal values send nothing, so watchers only ever see changes.
            if (_current == next)
            {
                return;
            }

            _current = next;
            // The snapshot is taken under the lock so that the channel writes can happen without
            // holding it; unbounded channels accept TryWrite without waiting.
            subscribers = _subscribers.Values.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            subscriber.Writer.TryWrite(next);
        }
    }

    public async IAsyncEnumerable<IslandPositionPreference> WatchAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The load task catches its own exceptions, so this only throws on cancellation, and the
        // first value sent already reflects the stored setting or an earlier Apply.
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        var channel = Channel.CreateUnbounded<IslandPositionPreference>(
            new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
        long id;
        lock (_gate)
        {
            id = ++_nextSubscriberId;
            _subscribers.Add(id, channel);
            // Registering and sending the current value in one locked step means a concurrent
            // Apply either happens before, and is reflected in _current, or after, and reaches
            // this channel; either way no change is missed.
            channel.Writer.TryWrite(_current);
        }

        try
        {
            await foreach (var preference in channel.Reader
                .ReadAllAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                yield return preference;
            }
        }
        finally
        {
            // Runs when the caller stops enumerating or cancels, so later changes are no longer
            // queued to an abandoned channel.
            lock (_gate)
            {
                _subscribers.Remove(id);
            }
        }
    }

    private async Task LoadInitialPreferenceAsync(
        ISettingsPreferencesStore preferencesStore)
    {
        try
        {
            var loaded = await preferencesStore
                .LoadAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // A failed load leaves _current unchanged and does not block later loads or applies.
            if (loaded.Kind == SettingsPreferencesLoadKind.Failed)
            {
                return;
            }

            var preference = loaded.Preferences.RecordingIndicatorPosition switch
            {
                RecordingIndicatorPosition.Bottom =>
                    IslandPositionPreference.Bottom,
                RecordingIndicatorPosition.Top =>
                    IslandPositionPreference.Top,
                _ => IslandPositionPreference.Automatic
            };
            Channel<IslandPositionPreference>[] subscribers;
            lock (_gate)
            {
                if (_explicitlyApplied || _current == preference)
                {
                    return;
                }

                _current = preference;
                subscribers = _subscribers.Values.ToArray();
            }

            foreach (var subscriber in subscribers)
            {
                subscriber.Writer.TryWrite(preference);
            }
        }
        catch
        {
            // The indicator simply continues using its default
            // placement until the user explicitly applies a choice.
        }
    }
}
