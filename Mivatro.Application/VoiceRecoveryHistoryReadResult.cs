/*
 * Result of a history read: snapshot, settled flag, optional retry target.
 */
namespace Mivatro.Application;

public sealed record VoiceRecoveryHistoryReadResult(
	VoiceRecoveryHistorySnapshot Snapshot,
	bool HistorySettled,
	HistoryOperationTarget? RetryTarget = null);
