/*
 * Maps an external destination to its fixed store page URI, opens it with the system browser
 * launcher and reports the outcome as a membership operation result.
 */
using Mivatro.Application;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

/// <summary>
/// Opens external store pages through the system browser launcher.
/// </summary>
internal sealed class ExternalNavigationService : IExternalNavigationService
{
    private static readonly Uri AppStoreUri = new("https://apps.apple.com/us/app/example-app/id0000000000");
    private static readonly Uri GooglePlayUri = new(
        "https://play.google.com/store/apps/details?id=com.example.app");

    private readonly ISystemBrowserLauncher _browserLauncher;

    public ExternalNavigationService(ISystemBrowserLauncher browserLauncher)
    {
        _browserLauncher = browserLauncher ?? throw new ArgumentNullException(nameof(browserLauncher));
    }

    public Task<MembershipOperationResult> OpenAsync(
        ExternalDestination destination,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Like the cancellation check above, an unknown destination throws directly to the caller
        // instead of returning a faulted task, because the method is not async.
        var uri = destination switch
        {
            ExternalDestination.AppStore => AppStoreUri,
            ExternalDestination.GooglePlay => GooglePlayUri,
            _ => throw new ArgumentOutOfRangeException(nameof(destination))
        };

        // The launch runs synchronously and its bool is wrapped in a completed task. False becomes
        // an Unavailable failure with error code external_open_failed, and the URI is attached in
        // both outcomes.
        return Task.FromResult(_browserLauncher.Open(uri)
            ? MembershipOperationResult.Success() with { ExternalUri = uri }
            : MembershipOperationResult.Failed(MembershipFailure.Unavailable) with
            {
                ErrorCode = "external_open_failed",
                ExternalUri = uri
            });
    }
}
