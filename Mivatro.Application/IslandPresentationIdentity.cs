namespace Mivatro.Application;

/// <summary>
/// Stable identity for an island presentation. The revision is carried
/// separately, not by this value.
/// </summary>
/// <param name="Owner">Runtime subsystem that owns the presentation.</param>
/// <param name="RequestId">Stable identity for the owner's current content.</param>
/// <param name="OwnerGeneration">
/// User- or runtime-owned generation whose action currently realises the presentation.
/// </param>
public readonly record struct IslandPresentationIdentity(
    IslandPresentationOwnerKind Owner,
    Guid RequestId,
    long OwnerGeneration);
