/*
 * Ties an action's kind and enabled state to its capability id, presentation generation and owner
 * revision.
 */
namespace Mivatro.Application;

public readonly record struct IslandActionCapabilityIdentity(
    Guid CapabilityId,
    long PresentationGeneration,
    long OwnerRevision);

public sealed record IslandActionCapability(
    IslandActionCapabilityIdentity Identity,
    IslandActionKind Kind,
    bool IsEnabled);
