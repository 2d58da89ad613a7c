/*
 * Progress update of a session, with an optional candidate and rejection.
 */
using Mivatro.Domain.Keyboard;
namespace Mivatro.Application;

public sealed record KeyboardSessionProgress(
    KeyboardSessionProgressKind Kind,
    ShortcutBinding? Candidate = null,
    BindingRejectionCode? Rejection = null);
