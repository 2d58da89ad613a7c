/*
 * Immutable recovery history record state: text, retry status, lookup failure.
 */
namespace Mivatro.Application;

public sealed record VoiceRecoveryHistorySnapshot(
	bool HasRecord,
	bool RecordingSaved,
	bool CanRetry,
	string Text,
	string CopyableText,
	bool RetryInProgress,
	int RetryCount,
	bool LookupFailed);
