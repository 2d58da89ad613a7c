/*
 * A disposable handle ties overlay dismiss publishing to one registration generation: Publish
 * forwards capabilities to the coordinator until Dispose, which closes that registration only
 * once.
 */
namespace Mivatro.Application;

public sealed class VoiceOverlayKeyboardLease : IDisposable
{
    private readonly VoiceAttemptCoordinator _owner;
    /// <summary>
    /// Zero while open and one after Dispose, accessed atomically so concurrent Publish and Dispose
    /// callers agree.
    /// </summary>
    private int _disposed;

    internal VoiceOverlayKeyboardLease(
        VoiceAttemptCoordinator owner,
        long registrationGeneration,
        CancellationToken lifetimeCancellation)
    {
        _owner = owner;
        RegistrationGeneration = registrationGeneration;
        LifetimeCancellation = lifetimeCancellation;
    }

    public long RegistrationGeneration { get; }

    public CancellationToken LifetimeCancellation { get; }

    public bool Publish(VoiceOverlayDismissCapability capability)
        => Volatile.Read(ref _disposed) == 0 &&
           _owner.PublishOverlayDismissCapability(RegistrationGeneration, capability);

    public void Dispose()
    {
        // Exchange lets only the first of racing Dispose calls close the registration.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _owner.CloseOverlayDismissRegistration(RegistrationGeneration);
    }
}
