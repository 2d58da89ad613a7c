/*
 * Asks for a recovery history read, with a reread number and cancellation.
 */
namespace Mivatro.Application;

public sealed record VoiceRecoveryHistoryReadRequest(
	int RereadNumber,
	CancellationToken CancellationToken);
