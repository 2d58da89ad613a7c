/*
 * Keeps one running level meter per active capture endpoint and reports their levels. Each Sample
 * call reconciles the meters against the current active set. It disposes meters whose endpoint has
 * gone or whose meter has stopped. It then starts new meters through the factory, throttling start
 * attempts per endpoint to one per RetryDelay using the retry timestamps. The returned map adds a
 * "system" entry copying the default device's level.
 */
namespace Mivatro.Application;
public sealed class MicrophoneMeterBank : IDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly Dictionary<string, IMicrophoneLevelMeter> _meters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _retryStarted = new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;
    private readonly IMicrophoneLevelMeterFactory _factory;

    public MicrophoneMeterBank(IMicrophoneLevelMeterFactory factory, TimeProvider? timeProvider = null)
    {
        _factory = factory;
        _clock = timeProvider ?? TimeProvider.System;
    }

    public IReadOnlyDictionary<string, double> Sample(CaptureDevicesStatus? devices, bool suspended)
    {
        // When suspended, or when devices is null, the set is empty, so every meter and retry
        // entry is dropped below.
        HashSet<string> endpoints = suspended
            ? []
            : devices?.ActiveDevices.Select(device => device.Id).ToHashSet(StringComparer.Ordinal) ?? [];
        foreach (string stale in _meters.Keys.Where(id => !endpoints.Contains(id)).ToArray())
        {
            _meters.Remove(stale, out IMicrophoneLevelMeter? removed);
            removed!.Dispose();
        }
        foreach (string stale in _retryStarted.Keys.Where(id => !endpoints.Contains(id)).ToArray())
            _retryStarted.Remove(stale);
        foreach (string endpointId in endpoints)
        {
            long now = _clock.GetTimestamp();
            if (_meters.TryGetValue(endpointId, out IMicrophoneLevelMeter? meter))
            {
                if (meter.IsRunning) continue;
                _meters.Remove(endpointId);
                meter.Dispose();
                // Stamping the time here makes a stopped meter wait the full retry delay before a
                // restart, instead of restarting within the same call.
                _retryStarted[endpointId] = now;
            }
            // For example, an attempt at t=0 blocks further attempts until at least one second has
            // elapsed; a successful start removes the entry.
            if (_retryStarted.TryGetValue(endpointId, out long lastStarted) && _clock.GetElapsedTime(lastStarted, now) < RetryDelay)
                continue;
            _retryStarted[endpointId] = now;
            IMicrophoneLevelMeter? starting = null;
            try
            {
                starting = _factory.Create();
                if (starting.TryStart(endpointId) && starting.IsRunning)
                {
                    _meters.Add(endpointId, starting);
                    _retryStarted.Remove(endpointId);
                    // Clearing the local hands ownership to the dictionary, so the finally block
                    // does not dispose the meter just added.
                    starting = null;
                }
            }
            catch
            {
                // Device state can change between enumeration and activation; retry on a later meter tick.
            }
            finally
            {
                starting?.Dispose();
            }
        }
        Dictionary<string, double> result = _meters.ToDictionary(pair => pair.Key, pair => pair.Value.IsRunning ? pair.Value.Level : 0, StringComparer.Ordinal);
        // Set after the endpoints are copied, so "system" is 0 when there is no default id or that
        // id has no meter.
        result["system"] = devices?.SystemDefaultId is { } systemId && result.TryGetValue(systemId, out double systemLevel) ? systemLevel : 0;
        return result;
    }

    public void Dispose()
    {
        foreach (IMicrophoneLevelMeter meter in _meters.Values) meter.Dispose();
        _meters.Clear();
        _retryStarted.Clear();
    }
}
