/*
 * Merges engine state, configuration state, the policy-driven base mode, an optional UI mode
 * override and runtime consumer attachment into one immutable capability snapshot. Each mutator
 * takes the lock, returns early when nothing changed, stores the new value and calls
 * PublishLocked. PublishLocked builds the next snapshot with its revision one higher and pushes it
 * to every subscriber channel. WatchAsync registers a channel seeded with the current snapshot, so
 * a watcher gets the latest state and then each later change in order. ApplyBaseMode accepts only
 * increasing policy generations and swaps the lifetime token source, so tokens carried by older
 * snapshots are cancelled.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed class KeyboardCapabilityCoordinator
    : IKeyboardCapabilityStateSource, IKeyboardRuntimeBaseModeSink
{
    private KeyboardEngineState _engine;
    private KeyboardConfigurationState _configuration;
    private KeyboardRuntimeBaseMode _baseMode;
    private KeyboardInteractionMode? _uiMode;
    private bool _runtimeConsumerAttached;
    private bool _runtimeGateAllowsRecognition;
    private long _nextSubscriberId;
    private readonly object _sync = new();
    private readonly Dictionary<long, Channel<KeyboardCapabilitySnapshot>> _subscribers = [];
    private CancellationTokenSource _runtimePolicyLifetime = new();
    /// <summary>
    /// Starts at -1 so the first generation, 0, passes the stale check in ApplyBaseMode.
    /// </summary>
    private long _policyGeneration = -1;
    private KeyboardCapabilitySnapshot _current;

    public KeyboardCapabilityCoordinator(
        KeyboardEngineState? engine = null,
        KeyboardConfigurationState? configuration = null)
    {
        _engine = engine ?? new KeyboardEngineStopped(KeyboardEngineStopReason.NoDemand);
        _configuration = configuration ??
            new KeyboardConfigurationReady(ShortcutBindingSet.Default, Revision: 0);
        _baseMode = KeyboardRuntimeBaseMode.Disabled;
        // Revision 0 belongs to the initial snapshot, and each publish counts up from it.
        _current = CreateSnapshot(revision: 0);
    }

    public KeyboardCapabilitySnapshot Current
    {
        get { lock (_sync) return _current; }
    }

    public async IAsyncEnumerable<KeyboardCapabilitySnapshot> WatchAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        Channel<KeyboardCapabilitySnapshot> channel;
        long subscriberId;
        lock (_sync)
        {
            subscriberId = ++_nextSubscriberId;
            channel = Channel.CreateUnbounded<KeyboardCapabilitySnapshot>(
                new UnboundedChannelOptions
                {
                    SingleReader = true,
                    SingleWriter = true,
                    AllowSynchronousContinuations = false,
                });
            _subscribers.Add(subscriberId, channel);
            // Seeding under the same lock as registration means no publish can land between them,
            // so the watcher sees every revision in order.
            channel.Writer.TryWrite(_current);
        }
        try
        {
            await foreach (var snapshot in channel.Reader.ReadAllAsync(cancellationToken)
                               .ConfigureAwait(false))
                yield return snapshot;
        }
        finally
        {
            // Runs when the consumer stops enumerating or the token is cancelled, so later
            // publishes stop writing to this channel.
            lock (_sync) _subscribers.Remove(subscriberId);
        }
    }

    public KeyboardBaseModeApplyResult ApplyBaseMode(
        KeyboardRuntimeBaseMode mode,
        long policyGeneration,
        KeyboardBaseModeChangeReason reason)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(policyGeneration);
        CancellationTokenSource oldLifetime;
        lock (_sync)
        {
            // For example, once generation 5 is applied, 5 or 3 are rejected and 6 or 9 are
            // accepted, so gaps are allowed.
            if (policyGeneration <= _policyGeneration)
                return KeyboardBaseModeApplyResult.RejectedStale;
            oldLifetime = _runtimePolicyLifetime;
            _runtimePolicyLifetime = new CancellationTokenSource();
            _policyGeneration = policyGeneration;
            _baseMode = mode;
            PublishLocked();
        }
        // Cancel runs registered callbacks synchronously, so it happens outside the lock. Failures
        // from those callbacks are swallowed, and the old source is disposed either way.
        try { oldLifetime.Cancel(); } catch (AggregateException) { }
        finally { oldLifetime.Dispose(); }
        return KeyboardBaseModeApplyResult.Applied;
    }

    public void SetEngineState(KeyboardEngineState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_sync)
        {
            // Record value equality means an equal state publishes nothing and does not bump the
            // revision.
            if (_engine == state) return;
            _engine = state;
            PublishLocked();
        }
    }

    public void SetConfigurationState(KeyboardConfigurationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_sync)
        {
            if (_configuration == state) return;
            _configuration = state;
            PublishLocked();
        }
    }

    public void SetUiMode(KeyboardInteractionMode? mode)
    {
        // KeyIn and Inert are the two modes CreateSnapshot derives from the base mode, so they
        // cannot be set as an override.
        if (mode is KeyboardInteractionMode.KeyIn or KeyboardInteractionMode.Inert)
            throw new ArgumentOutOfRangeException(nameof(mode));
        lock (_sync)
        {
            if (_uiMode == mode) return;
            _uiMode = mode;
            PublishLocked();
        }
    }

    public void SetRuntimeConsumerState(bool attached, bool gateAllowsRecognition)
    {
        lock (_sync)
        {
            if (_runtimeConsumerAttached == attached &&
                _runtimeGateAllowsRecognition == gateAllowsRecognition)
                return;
            _runtimeConsumerAttached = attached;
            // The gate only counts while a consumer is attached.
            _runtimeGateAllowsRecognition = attached && gateAllowsRecognition;
            PublishLocked();
        }
    }

    private void PublishLocked()
    {
        // checked makes an overflowing revision throw instead of wrapping.
        _current = CreateSnapshot(checked(_current.CapabilityRevision + 1));
        foreach (var subscriber in _subscribers.Values)
            subscriber.Writer.TryWrite(_current);
    }

    private KeyboardCapabilitySnapshot CreateSnapshot(long revision)
    {
        bool engine = _engine is KeyboardEngineAvailable;
        bool bindings = _configuration.TrustedBindingSet is not null;
        // Runtime shortcuts need an available engine, a trusted binding set and no UI override.
        bool runtimeShortcuts = engine && bindings && _uiMode is null;
        bool configurationProfile =
            _configuration is not KeyboardConfigurationUnsupportedDocumentSchema &&
            _configuration.DocumentRevision.HasValue && _uiMode is null;
        // A UI override wins. Otherwise base mode KeyIn gives KeyIn and any other base mode gives
        // Inert.
        var mode = _uiMode ?? (_baseMode == KeyboardRuntimeBaseMode.KeyIn
            ? KeyboardInteractionMode.KeyIn
            : KeyboardInteractionMode.Inert);
        // Recognition additionally needs base mode KeyIn, an attached consumer and an open gate.
        // The shortcut flag fills three fields.
        return new KeyboardCapabilitySnapshot(
            revision, _policyGeneration, _runtimePolicyLifetime.Token,
            _engine, _configuration, _baseMode, mode, _runtimeConsumerAttached,
            engine && bindings && _uiMode is null && _baseMode == KeyboardRuntimeBaseMode.KeyIn &&
                _runtimeConsumerAttached && _runtimeGateAllowsRecognition,
            runtimeShortcuts, runtimeShortcuts, runtimeShortcuts, configurationProfile);
    }
}
