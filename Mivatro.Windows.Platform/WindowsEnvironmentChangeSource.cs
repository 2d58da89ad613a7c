using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Win32;
using Mivatro.Application;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Streams the changes that call for a new microphone readiness check: capture devices added,
/// removed, changed or made default, power resume and session switches.
/// </summary>
public sealed class WindowsEnvironmentChangeSource : IEnvironmentChangeSource
{
    private readonly IEnvironmentChangeRegistrationFactory _registrations;

    public WindowsEnvironmentChangeSource()
        : this(new WindowsEnvironmentChangeRegistrationFactory())
    {
    }

    internal WindowsEnvironmentChangeSource(IEnvironmentChangeRegistrationFactory registrations) => _registrations = registrations;

    public async IAsyncEnumerable<EnvironmentChange> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<EnvironmentChange>();
        using var registration = _registrations.Register(change => channel.Writer.TryWrite(change));
        await foreach (var change in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            yield return change;
    }
}

internal sealed class WindowsEnvironmentChangeRegistrationFactory : IEnvironmentChangeRegistrationFactory
{
    public IDisposable Register(Action<EnvironmentChange> publish) => new Registration(publish);

    private sealed class Registration : IMMNotificationClient, IDisposable
    {
        private readonly Action<EnvironmentChange> _publish;
        private readonly MMDeviceEnumerator _enumerator = new();
        private int _disposed;

        public Registration(Action<EnvironmentChange> publish)
        {
            _publish = publish;
            _enumerator.RegisterEndpointNotificationCallback(this);
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        public void OnDeviceAdded(string pwstrDeviceId) => _publish(new(ReadinessRefreshTrigger.DeviceAdded, pwstrDeviceId));

        public void OnDeviceRemoved(string deviceId) => _publish(new(ReadinessRefreshTrigger.DeviceRemoved, deviceId));

        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => _publish(new(ReadinessRefreshTrigger.DeviceStateChanged, deviceId));

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            if (flow == DataFlow.Capture) _publish(new(ReadinessRefreshTrigger.DefaultDeviceChanged, defaultDeviceId));
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            _enumerator.UnregisterEndpointNotificationCallback(this);
            _enumerator.Dispose();
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume) _publish(new(ReadinessRefreshTrigger.PowerResumed));
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e) => _publish(new(
            e.Reason is SessionSwitchReason.RemoteConnect or SessionSwitchReason.RemoteDisconnect
                ? ReadinessRefreshTrigger.RemoteSessionChanged
                : ReadinessRefreshTrigger.SessionChanged));
    }
}
