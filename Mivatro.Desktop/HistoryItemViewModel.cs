/*
 * Presents one history record as a bindable row by combining an immutable summary snapshot with
 * the current storage capability; every public property is computed from these two fields and the
 * retry flag. Copy and download stay enabled unless storage is Unavailable, whereas delete and
 * retry need storage to be exactly Available, and retry is also off while a retry is running.
 * ReplaceSummary and ApplyCapability swap the state and raise change notifications for the
 * properties that depend on it, and RefreshLocalization re-raises everything after a culture
 * change. The list owner places rows into sections through SetSectionTitle.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

internal sealed partial class HistoryItemViewModel : ObservableObject
{
    /// <summary>
    /// The current snapshot, which is replaced as a whole only through ReplaceSummary and never
    /// edited in place.
    /// </summary>
    private HistoryRecordSummary _summary;
    private HistoryStorageCapability _capability;

    /// <summary>
    /// While this is true CanRetry is false, and the generated setter raises a change notification
    /// for CanRetry as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRetry))]
    private bool _isRetrying;

    [ObservableProperty]
    private bool _isMoreMenuOpen;

    /// <summary>
    /// Because capability defaults to Available, a row built without it allows every action the
    /// summary permits.
    /// </summary>
    internal HistoryItemViewModel(
        HistoryRecordSummary summary,
        HistoryStorageCapability capability = HistoryStorageCapability.Available)
    {
        _summary = summary ?? throw new ArgumentNullException(nameof(summary));
        _capability = capability;
    }

    internal HistoryItemViewModel(HistoryEntry entry)
        : this(HistoryEntry.ToSummary(entry))
    {
    }

    /// <summary>
    /// Debug helper that adds a fixed 12-second duration only when audio download is available and
    /// always allows delete.
    /// </summary>
    internal static HistoryRecordSummary CreateDebugSummary(HistoryEntry entry)
        => HistoryEntry.ToSummary(entry) with
        {
            AudioDuration = entry.DownloadAudioAvailable ? TimeSpan.FromSeconds(12) : null,
            CanDelete = true
        };

    internal static HistoryRecordSummary CreateDebugSummary(
        HistoryRecordId id,
        long rowVersion,
        string? effectiveText,
        DateTimeOffset createdAt,
        HistoryPresentationStatus status,
        bool canCopy,
        bool canRetry,
        bool canExportWav,
        bool canDelete,
        HistoryEntryContentState contentState = HistoryEntryContentState.Transcript)
    {
        // The three optional inputs are null, so the terminal state depends only on status and
        // content state.
        var terminalState = HistoryStateMachine.ProjectTerminalState(status, null, null, null, contentState);
        // canExportWav controls both the 12-second duration and the export flag; tone and actions
        // come from the state machine rather than from the bool arguments.
        return new HistoryRecordSummary(
            id,
            rowVersion,
            effectiveText,
            createdAt,
            status,
            canExportWav ? TimeSpan.FromSeconds(12) : null,
            canCopy,
            canRetry,
            canExportWav,
            canDelete,
            contentState,
            terminalState,
            HistoryStateMachine.ProjectTone(status, contentState),
            HistoryStateMachine.ProjectActions(status, contentState));
    }

    internal HistoryRecordSummary Summary => _summary;

    /// <summary>
    /// Carries the row version this row is showing together with the id.
    /// </summary>
    internal HistoryOperationTarget Target
        => new(_summary.RecordId, _summary.RowVersion);

    public bool CanCopy
        => _summary.CanCopy && _capability != HistoryStorageCapability.Unavailable;

    public bool CanDelete
        => _summary.CanDelete && _capability == HistoryStorageCapability.Available;

    public bool CanDownloadAudio
        => _summary.CanExportWav && _capability != HistoryStorageCapability.Unavailable;

    public bool CanRetry
        => _summary.CanRetry && _capability == HistoryStorageCapability.Available && !IsRetrying;

    public string CopyAutomationId
        => RowAutomationId + ".Copy";

    public string DeleteAutomationId
        => RowAutomationId + ".Delete";

    public string DownloadAutomationId
        => RowAutomationId + ".Download";

    public Guid Id => _summary.RecordId.Value;

    /// <summary>
    /// DeliveryUnknown is displayed as a failure as well.
    /// </summary>
    public bool IsFailed
        => _summary.Status is HistoryPresentationStatus.Failed
            or HistoryPresentationStatus.DeliveryUnknown;

    public bool IsErrorTone
        => _summary.Tone == HistoryEntryTone.Error;

    public bool IsSecondaryTone
        => _summary.Tone == HistoryEntryTone.Secondary;

    public bool IsEmptyTranscript
        => _summary.ContentState == HistoryEntryContentState.EmptyTranscript;

    public string MoreAutomationId
        => RowAutomationId + ".More";

    public string MenuAutomationId
        => RowAutomationId + ".Menu";

    public string MenuDeleteAutomationId
        => MenuAutomationId + ".Delete";

    public string MenuDownloadAutomationId
        => MenuAutomationId + ".Download";

    public string MenuRetryAutomationId
        => MenuAutomationId + ".Retry";

    public string RetryAutomationId
        => RowAutomationId + ".Retry";

    public string RetryingAutomationId
        => RowAutomationId + ".Retrying";

    public bool ShowCopyAction
        => _summary.ResolvedActions.Contains(HistoryEntryAction.Copy);

    public bool ShowInlineRetry
        => _summary.ResolvedActions.Contains(HistoryEntryAction.Retry);

    /// <summary>
    /// Menu retry depends only on the NoOperation status, while inline retry follows
    /// ResolvedActions.
    /// </summary>
    public bool ShowMenuRetry
        => _summary.Status == HistoryPresentationStatus.NoOperation;

    /// <summary>
    /// Every other automation id appends a suffix to this one, for example ".Copy" or
    /// ".Menu.Delete".
    /// </summary>
    public string RowAutomationId
        => $"History.Entry.{_summary.RecordId}";

    public string RowAutomationName
        => TimeText + ". " + Text;

    /// <summary>
    /// Checks in order: a terminal-state message first, then the empty-transcript text, then a
    /// status map where any unlisted status falls back to the transcription-failed text.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (_summary.TerminalState is { } terminalState)
                return VoiceIslandProjector.ResolveTerminalMessage(terminalState, UiCultureState.CurrentCulture);

            if (IsEmptyTranscript)
                return MivatroStrings.App.Desktop.History.NoSpeechDetected;

            return _summary.Status switch
            {
                HistoryPresentationStatus.NoOperation
                    => MivatroStrings.App.Desktop.History.NoSpeechDetected,
                HistoryPresentationStatus.Cancelled
                    => MivatroStrings.App.Desktop.VoiceIsland.Cancelled,
                HistoryPresentationStatus.Failed
                    => MivatroStrings.App.Desktop.VoiceIsland.TranscriptionFailed,
                HistoryPresentationStatus.DeliveryUnknown
                    => MivatroStrings.App.Desktop.VoiceIsland.TranscriptionFailed,
                _ => MivatroStrings.App.Desktop.VoiceIsland.TranscriptionFailed
            };
        }
    }

    /// <summary>
    /// Null or whitespace-only text falls back to StatusText, so a row that has no transcript still
    /// shows a line.
    /// </summary>
    public string Text
        => string.IsNullOrWhiteSpace(_summary.EffectiveText)
            ? StatusText
            : _summary.EffectiveText!;

    /// <summary>
    /// Uses the "t" short-time pattern on the creation time converted to local time, in the UI
    /// culture.
    /// </summary>
    public string TimeText
        => _summary.CreatedAt.LocalDateTime.ToString(
            "t",
            UiCultureState.CurrentCulture);

    /// <summary>
    /// Changes only through SetSectionTitle, which raises the notification.
    /// </summary>
    public string? SectionTitle { get; private set; }

    public bool IsFirstSection { get; private set; }

    internal void ApplyCapability(HistoryStorageCapability capability)
    {
        // Returns early when the capability is unchanged, so no notifications are raised.
        if (_capability == capability)
            return;

        _capability = capability;
        OnPropertyChanged(nameof(CanCopy));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanDownloadAudio));
        OnPropertyChanged(nameof(CanRetry));
    }

    internal void ApplyDetail(HistoryRecordDetail detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        ReplaceSummary(detail.Summary);
    }

    internal void ReplaceSummary(HistoryRecordSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        // Drops a summary for another record or with an older version, so a late response cannot
        // undo a newer one; with current version 5, version 4 is ignored while 5 or 6 go on to the
        // next check.
        if (summary.RecordId != _summary.RecordId ||
            summary.RowVersion < _summary.RowVersion)
        {
            return;
        }

        // The summary is a record, so value equality skips an identical snapshot.
        if (summary == _summary)
            return;

        _summary = summary;
        // Id, Target and the automation ids are not raised because the record id cannot change
        // here.
        OnPropertyChanged(nameof(CanCopy));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanDownloadAudio));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(IsEmptyTranscript));
        OnPropertyChanged(nameof(IsErrorTone));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsSecondaryTone));
        OnPropertyChanged(nameof(RowAutomationName));
        OnPropertyChanged(nameof(ShowCopyAction));
        OnPropertyChanged(nameof(ShowInlineRetry));
        OnPropertyChanged(nameof(ShowMenuRetry));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(TimeText));
    }

    internal void SetSectionTitle(string? value, bool isFirstSection)
    {
        // Uses an ordinal comparison and returns early only when both the title and the flag are
        // unchanged.
        if (string.Equals(SectionTitle, value, StringComparison.Ordinal)
            && IsFirstSection == isFirstSection)
        {
            return;
        }

        SectionTitle = value;
        IsFirstSection = isFirstSection;
        OnPropertyChanged(nameof(SectionTitle));
        OnPropertyChanged(nameof(IsFirstSection));
    }

    /// <summary>
    /// An empty property name tells bindings that all properties changed, so text that depends on
    /// the culture, such as StatusText and TimeText, is read again.
    /// </summary>
    internal void RefreshLocalization()
        => OnPropertyChanged(string.Empty);
}
