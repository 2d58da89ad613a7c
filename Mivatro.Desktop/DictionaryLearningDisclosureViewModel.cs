using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

/// <summary>
/// The signed-in account's answer to the dictionary-learning notice for the current policy
/// revision. Automatic learning runs only once it is Confirmed; the Dictionary page shows the
/// notice while the account has not answered, and the Settings page opens it again unless
/// learning is allowed.
/// </summary>
internal sealed partial class DictionaryLearningDisclosureViewModel : ObservableObject
{
    private readonly IDictionaryLearningDisclosureStore _store;
    private readonly IAuthenticationSessionService _authentication;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    private DictionaryLearningDisclosureStatus? _status;
    [ObservableProperty] private FloatingNoticeContent? _notice;

    public DictionaryLearningDisclosureViewModel(
        IDictionaryLearningDisclosureStore store,
        IAuthenticationSessionService authentication)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
    }

    public string StateText => Status?.Confirmed == true
        ? MivatroStrings.App.Desktop.Settings.Stage11.AutomaticLearningAllowed
        : Status?.Deferred == true
            ? MivatroStrings.App.Desktop.Settings.Stage11.AutomaticLearningDeferred
            : MivatroStrings.App.Desktop.Settings.Stage11.AutomaticLearningAwaitingDecision;

    /// <summary>Reads the current account's answer; the notice shows while there is none.</summary>
    internal async Task LoadAsync()
    {
        var account = _authentication.CurrentAccount.AuthenticatedAccount;
        var status = account is null
            ? null
            : await _store.GetAsync(account, DictionaryLearningPolicy.Revision, CancellationToken.None);
        // Another account signed in meanwhile owns the state.
        if (account != _authentication.CurrentAccount.AuthenticatedAccount)
            return;
        Status = status;
        Notice = status is { Confirmed: false, Deferred: false } ? CreateNotice() : null;
    }

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StateText));
        if (Notice is not null)
            Notice = CreateNotice();
    }

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void Open() => Notice = CreateNotice();

    private bool CanOpen() => Status?.Confirmed != true;

    [RelayCommand]
    private Task ConfirmAsync() => SaveAsync(DictionaryLearningDisclosureDecision.Confirmed);

    [RelayCommand]
    private Task LaterAsync() => SaveAsync(DictionaryLearningDisclosureDecision.Later);

    /// <summary>A refused write is shown by re-reading the saved answer.</summary>
    private async Task SaveAsync(DictionaryLearningDisclosureDecision decision)
    {
        if (_authentication.CurrentAccount.AuthenticatedAccount is not { } account)
            return;
        await _store.SaveDecisionAsync(account, DictionaryLearningPolicy.Revision, decision, CancellationToken.None);
        await LoadAsync();
    }

    private FloatingNoticeContent CreateNotice() => new(
        MivatroStrings.App.Desktop.Dictionary.Stage10.LearningDisclosureTitle,
        MivatroStrings.App.Desktop.Dictionary.Stage10.LearningDisclosureBody,
        MivatroStrings.App.Desktop.Dictionary.Stage10.LearningDisclosurePrivacy,
        [
            new(MivatroStrings.App.Desktop.Dictionary.Stage10.LearningDisclosureConfirm, ConfirmCommand),
            new(MivatroStrings.App.Desktop.Dictionary.Stage10.LearningDisclosureLater, LaterCommand)
        ]);
}
