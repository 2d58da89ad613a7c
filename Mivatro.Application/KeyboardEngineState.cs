/*
 * Engine lifecycle states. Only Available lets the coordinator report shortcuts, and Starting and
 * Available carry an epoch.
 */
namespace Mivatro.Application;

public abstract record KeyboardEngineState;

public sealed record KeyboardEngineStopped(KeyboardEngineStopReason Reason)
    : KeyboardEngineState;

public sealed record KeyboardEngineStarting(long EngineEpoch) : KeyboardEngineState;

public sealed record KeyboardEngineAvailable(long EngineEpoch) : KeyboardEngineState;
