/*
 * Two engine failure states that share an epoch and a failure code; the recovering one adds an
 * attempt count, the unavailable one a recovery action.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed record KeyboardEngineRecovering(
    long EngineEpoch,
    EngineFailureCode Failure,
    int Attempt) : KeyboardEngineState;

public sealed record KeyboardEngineUnavailable(
    long EngineEpoch,
    EngineFailureCode Failure,
    KeyboardRecoveryAction Recovery) : KeyboardEngineState;
