/*
 * A point-in-time view of a session: its handle, its phase, and its completion if there is one.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed record KeyboardInteractionSessionSnapshot(
    KeyboardSessionHandle Handle,
    KeyboardSessionPhase Phase,
    KeyboardSessionCompletion? Completion
);
