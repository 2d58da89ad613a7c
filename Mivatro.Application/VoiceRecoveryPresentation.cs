/*
 * Voice recovery presentation is either a shared not-presented instance or desired content with
 * actions. Desired presentation copies its actions into a read-only array when built, so later
 * changes to the source do not reach it.
 */
namespace Mivatro.Application;

public abstract record VoiceRecoveryPresentation;

public sealed record VoiceRecoveryNotPresented : VoiceRecoveryPresentation
{
	public static VoiceRecoveryNotPresented Instance { get; } = new();

	public VoiceRecoveryNotPresented()
	{
	}
}

public sealed record VoiceRecoveryDesiredPresentation : VoiceRecoveryPresentation
{
	public VoiceRecoveryDesiredPresentation(
		IslandVoiceRecoveryContent content,
		IEnumerable<IslandActionKind> actions)
	{
		Content = content;
		Actions = Array.AsReadOnly(actions.ToArray());
	}

	public IslandVoiceRecoveryContent Content { get; }

	public IReadOnlyList<IslandActionKind> Actions { get; }
}
