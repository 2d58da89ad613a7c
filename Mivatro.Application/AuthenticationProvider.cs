namespace Mivatro.Application;

/// <summary>
/// Sign-in method the user picked; the browser flow names it in the sign-in address.
/// </summary>
public enum AuthenticationProvider
{
    Google,
    Apple,
    Email
}
