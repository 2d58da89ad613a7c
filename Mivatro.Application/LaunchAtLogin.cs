/*
 * Records whether launch at login can be changed and is enabled, and the outcome of an attempt to
 * change it. Update results pair an outcome kind with the resulting status, built through the
 * static factories.
 */
namespace Mivatro.Application;

public enum LaunchAtLoginAvailability
{
    Available,
    Unavailable
}

public sealed record LaunchAtLoginStatus(
    LaunchAtLoginAvailability Availability,
    bool IsEnabled)
{
    public bool CanChange => Availability == LaunchAtLoginAvailability.Available;

    public static LaunchAtLoginStatus Available(bool isEnabled) =>
        new(LaunchAtLoginAvailability.Available, isEnabled);

    /// <summary>
    /// An unavailable status always reports not enabled, so CanChange and IsEnabled are both false.
    /// </summary>
    public static LaunchAtLoginStatus Unavailable() =>
        new(LaunchAtLoginAvailability.Unavailable, IsEnabled: false);
}

public enum LaunchAtLoginUpdateKind
{
    Applied,
    Unavailable,
    Failed
}

public sealed record LaunchAtLoginUpdateResult(
    LaunchAtLoginUpdateKind Kind,
    LaunchAtLoginStatus Status)
{
    public static LaunchAtLoginUpdateResult Applied(
        LaunchAtLoginStatus status) =>
        new(LaunchAtLoginUpdateKind.Applied, status);

    /// <summary>
    /// Unlike Applied and Failed, this takes no status and always carries an unavailable one.
    /// </summary>
    public static LaunchAtLoginUpdateResult Unavailable() =>
        new(
            LaunchAtLoginUpdateKind.Unavailable,
            LaunchAtLoginStatus.Unavailable());

    public static LaunchAtLoginUpdateResult Failed(
        LaunchAtLoginStatus status) =>
        new(LaunchAtLoginUpdateKind.Failed, status);
}
