/*
 * Declares a sealed record subtype of BeginKeyboardSessionResult that adds no members of its own.
 */
namespace Mivatro.Application;

public sealed record KeyboardSessionInvalidRequest : BeginKeyboardSessionResult;
