/*
 * Defines the immutable results, snapshot and lease that island presentation calls hand back and
 * forth. The lease carries a presentation identity and registration generation, and its first
 * Dispose calls back into the coordinator to close that registration. The scene snapshot copies
 * the given action sequence into a read-only list, so later changes to the caller's collection do
 * not reach it.
 */
using System.Collections.ObjectModel;

namespace Mivatro.Application;

public sealed record IslandActionInvocation(IslandPresentationIdentity PresentationIdentity,
    long PresentationGeneration, long OwnerRevision, Guid CapabilityId, IslandActionKind Kind);

public sealed record IslandActionRegistrationResult(IslandActionRegistrationKind Kind,
    IslandActionRegistrationLease? Lease = null);

public sealed record IslandActionClaimResult(IslandActionClaimKind Kind);

public sealed class IslandActionRegistrationLease : IDisposable
{
    private readonly IslandPresentationCoordinator owner;
    /// <summary>
    /// Zero until the first Dispose, then one; kept as an int so Interlocked can swap it
    /// atomically.
    /// </summary>
    private int disposed;

    internal IslandActionRegistrationLease(IslandPresentationCoordinator owner, IslandPresentationIdentity identity,
        long registrationGeneration, CancellationToken lifetimeCancellation)
    {
        this.owner = owner;
        Identity = identity;
        RegistrationGeneration = registrationGeneration;
        LifetimeCancellation = lifetimeCancellation;
    }

    public IslandPresentationIdentity Identity { get; }
    public long RegistrationGeneration { get; }
    public CancellationToken LifetimeCancellation { get; }

    public void Dispose()
    {
        // The atomic swap lets only the first Dispose call, even from racing threads, close the
        // registration; later calls do nothing.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
            owner.CloseActionRegistration(Identity, RegistrationGeneration);
    }
}

public sealed record VoiceDeliveryPresentationResult(VoiceDeliveryResult DeliveryIdentity,
    VoiceDeliveryPresentationOutcome Outcome);

public sealed record VoiceOverlayDismissCapability(long PresentationGeneration, bool CanDismiss);
public sealed record IslandSceneSnapshot
{
    public IslandSceneSnapshot(long sceneRevision, long presentationGeneration,
        bool isVisible, bool isExpanded, bool canDismiss,
        IslandScenePresentation? presentation,
        IEnumerable<IslandActionCapability>? actions = null)
    {
        SceneRevision = sceneRevision;
        PresentationGeneration = presentationGeneration;
        IsVisible = isVisible;
        IsExpanded = isExpanded;
        CanDismiss = canDismiss;
        Presentation = presentation;
        // A null sequence becomes an empty list, and ToArray takes a copy, so Actions never
        // changes after construction.
        Actions = new ReadOnlyCollection<IslandActionCapability>(
            (actions ?? Array.Empty<IslandActionCapability>()).ToArray());
    }

    public long SceneRevision { get; }
    public long PresentationGeneration { get; }
    public bool IsVisible { get; }
    public bool IsExpanded { get; }
    public bool CanDismiss { get; }
    public IslandScenePresentation? Presentation { get; }
    public IReadOnlyList<IslandActionCapability> Actions { get; }
    /// <summary>
    /// Gives an invisible, collapsed, undismissable scene with no presentation and no actions,
    /// keeping the supplied revision and generation.
    /// </summary>
    public static IslandSceneSnapshot Hidden(long sceneRevision, long presentationGeneration) =>
        new(sceneRevision, presentationGeneration, false, false, false, null);
}
public sealed record IslandSubmissionResult(IslandSubmissionKind Kind, long? PresentationGeneration = null)
{ public long? FinalizedRevision { get; init; } }
