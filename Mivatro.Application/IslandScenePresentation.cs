/*
 * Holds an island presentation's identity, owner revision and presentation generation with its
 * account binding, priority, content and auto-hide policy.
 */
namespace Mivatro.Application;

public sealed record IslandScenePresentation(
    IslandPresentationIdentity Identity,
    long OwnerRevision,
    long PresentationGeneration,
    AuthenticationAccountBinding AccountBinding,
    IslandPresentationPriority Priority,
    IslandPresentationContent Content,
    IslandAutoHidePolicy AutoHidePolicy);
