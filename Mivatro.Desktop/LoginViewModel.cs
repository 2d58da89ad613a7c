using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

/// <summary>
/// Sign-in page: projects the coordinator's login flow, starts sign-in with a provider and reports
/// when the page is shown and left. The welcome entrance plays once per app run.
/// </summary>
internal sealed partial class LoginViewModel(IOnboardingCoordinator coordinator, IAnalyticsClient? analytics = null) : ObservableObject
{
    private readonly IOnboardingCoordinator _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    private string? _pageSessionId;
    private bool _welcomePresented;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowText))]
    private LoginFlowSnapshot _flow = new();

    public string GoogleText => MivatroStrings.App.Desktop.Login.Google;

    public string AppleText => MivatroStrings.App.Desktop.Login.Apple;

    public string EmailText => MivatroStrings.App.Desktop.Login.Email;

    /// <summary>
    /// The pending sign-in or its failure; null while idle.
    /// </summary>
    public string? FlowText => Flow switch
    {
        { State: LoginOperationState.Authenticating } => MivatroStrings.App.Desktop.Login.SigningIn,
        { State: LoginOperationState.Failed, Failure: LoginFailureCode.UnableToOpenSignIn } => MivatroStrings.App.Desktop.Login.UnableToOpenSignIn,
        { State: LoginOperationState.Failed } => MivatroStrings.App.Desktop.Login.LoginFailed,
        _ => null
    };

    // A new sign-in may start while one is pending; it supersedes the pending one.
    [RelayCommand]
    private Task SignInAsync(AuthenticationProvider provider) => _coordinator.AuthenticateAsync(provider);

    internal void ApplySnapshot(LoginFlowSnapshot snapshot) => Flow = snapshot ?? throw new ArgumentNullException(nameof(snapshot));

    internal void ClearProjection() => Flow = new();

    /// <summary>
    /// True only for the first presentation, so the welcome entrance is not replayed.
    /// </summary>
    internal bool TryPresentWelcome()
    {
        if (_welcomePresented)
        {
            return false;
        }

        _welcomePresented = true;
        return true;
    }

    /// <summary>
    /// A visible page opens one page session; hiding it finishes the session with the reason.
    /// </summary>
    internal void NotifyAnalyticsVisible(bool visible, string reason = "disappeared")
    {
        if (!visible && _pageSessionId is { } finished)
        {
            analytics?.Track("mivatro.login.page_finished",
                AnalyticsProperties.Strings(("page_session_id", finished), ("end_reason", reason)));
            _pageSessionId = null;
        }
        else if (visible && _pageSessionId is null)
        {
            _pageSessionId = Guid.NewGuid().ToString("D");
            analytics?.Track("mivatro.login.page_shown", AnalyticsProperties.Strings(("page_session_id", _pageSessionId)));
        }
    }

    internal void RefreshLocalization() => OnPropertyChanged(string.Empty);
}
