using Mivatro.Application;

namespace Mivatro.Tests.Application.Island;

public sealed class IslandPresentationCoordinatorTests
{
    [Fact]
    public async Task ViewTextOnARecoveryCardLeavesTheCardForItsHandlerToExpand()
    {
        var coordinator = new IslandPresentationCoordinator();
        var account = new AuthenticationAccountBinding("user-1", 1, CancellationToken.None);
        coordinator.SetRootContext(true, account);
        var identity = new IslandPresentationIdentity(IslandPresentationOwnerKind.Voice, Guid.NewGuid(), 1);
        var card = new IslandVoiceRecoveryContent(VoiceRecoveryTitle.Copied, null, false, null, false);
        // The expanded card differs from the original only in ExpandedText; the test checks the
        // shown content equals this.
        var expanded = card with { ExpandedText = "Hello world." };
        var handler = new ExpandingHandler(coordinator, account, expanded);
        coordinator.RegisterActionHandler(identity, handler);
        coordinator.Submit(new IslandPresentationRequest(identity, 1, account, IslandPresentationPriority.Voice, card,
            IslandAutoHidePolicy.VoiceRecovery, [new(Guid.NewGuid(), IslandActionKind.ViewText), new(Guid.NewGuid(), IslandActionKind.Copy)]));

        // Actions[0] is the ViewText action, since it was submitted first. Claiming it must leave
        // the card on screen for the handler.
        await coordinator.ClaimActionAsync(coordinator.CurrentScene.Actions[0].Identity);

        Assert.Equal(IslandSubmissionKind.Updated, handler.Result?.Kind);
        Assert.Equal(expanded, coordinator.CurrentScene.Presentation?.Content);
    }

    private sealed class ExpandingHandler(IslandPresentationCoordinator coordinator, AuthenticationAccountBinding account,
        IslandVoiceRecoveryContent expanded) : IIslandActionHandler
    {
        public IslandSubmissionResult? Result { get; private set; }

        public ValueTask HandleAsync(IslandActionInvocation invocation, CancellationToken registrationLifetimeCancellation)
        {
            // The handler resubmits under the same presentation identity with the next owner
            // revision. That is why the coordinator answers Updated instead of showing a new card.
            Result = coordinator.Submit(new IslandPresentationRequest(invocation.PresentationIdentity, invocation.OwnerRevision + 1,
                account, IslandPresentationPriority.Voice, expanded, IslandAutoHidePolicy.VoiceRecovery));
            return ValueTask.CompletedTask;
        }
    }
}
