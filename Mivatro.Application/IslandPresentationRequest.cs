/*
 * Describes a requested island presentation, with its identity, revision, account binding,
 * priority, content, auto-hide policy and the actions it offers. Actions are requested by
 * capability id and kind, and are enabled unless stated otherwise.
 */
namespace Mivatro.Application;

using System.Collections.ObjectModel;

public sealed record IslandActionRequest(
    Guid CapabilityId,
    IslandActionKind Kind,
    bool IsEnabled = true);

public sealed record IslandPresentationRequest
{
    public IslandPresentationRequest(
        IslandPresentationIdentity identity,
        long revision,
        AuthenticationAccountBinding accountBinding,
        IslandPresentationPriority priority,
        IslandPresentationContent content,
        IslandAutoHidePolicy autoHidePolicy,
        IEnumerable<IslandActionRequest>? actions = null,
        bool forceNewPresentationGeneration = false)
    {
        Identity = identity;
        Revision = revision;
        AccountBinding = accountBinding;
        Priority = priority;
        // Null content throws ArgumentNullException here, so every constructed request carries
        // content.
        Content = content ?? throw new ArgumentNullException(nameof(content));
        AutoHidePolicy = autoHidePolicy;
        // The actions are copied into a new array, so later changes to the caller's sequence don't
        // reach the request. A null argument becomes an empty list.
        Actions = new ReadOnlyCollection<IslandActionRequest>((actions ?? []).ToArray());
        ForceNewPresentationGeneration = forceNewPresentationGeneration;
    }

    public IslandPresentationIdentity Identity { get; }
    public long Revision { get; }
    public AuthenticationAccountBinding AccountBinding { get; }
    public IslandPresentationPriority Priority { get; }
    public IslandPresentationContent Content { get; }
    public IslandAutoHidePolicy AutoHidePolicy { get; }
    public IReadOnlyList<IslandActionRequest> Actions { get; }
    public bool ForceNewPresentationGeneration { get; }
}
