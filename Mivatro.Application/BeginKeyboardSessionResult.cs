/*
 * Describes the answers to a request to begin a keyboard session as records derived from one
 * abstract base: either a started session, or one of three refusals, each carrying its reason.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public abstract record BeginKeyboardSessionResult;

public sealed record KeyboardSessionStarted(KeyboardInteractionSession Session)
    : BeginKeyboardSessionResult;

public sealed record KeyboardSessionBusy(KeyboardInteractionMode ActiveMode)
    : BeginKeyboardSessionResult;

public sealed record KeyboardSessionEngineUnavailable(EngineFailureCode? Failure)
    : BeginKeyboardSessionResult;

public sealed record KeyboardSessionConfigurationUnavailable(
    KeyboardConfigurationState Configuration
) : BeginKeyboardSessionResult;
