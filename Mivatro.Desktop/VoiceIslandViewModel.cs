/*
 * Exposes one VoiceIslandProjection to WPF bindings: nearly every public property reads straight
 * from the current projection or is derived from it. ApplyProjection swaps in a new projection and
 * raises PropertyChanged only for values that differ from the previous one, including derived
 * flags recomputed from the old projection. Five async commands wrap the projection's actions;
 * each checks that its action is enabled and that a dispatcher exists. Executing a command
 * forwards the action's identity to VoiceIslandActionDispatcher, and without a dispatcher no
 * command can execute.
 */
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Mivatro.Desktop;

internal sealed class VoiceIslandViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Null when built with the parameterless constructor; every CanExecute check then returns
    /// false and InvokeAsync completes without doing anything.
    /// </summary>
    private readonly VoiceIslandActionDispatcher? actionDispatcher;
    /// <summary>
    /// Starts as the hidden projection, so getters and the first ApplyProjection always have a
    /// previous value to compare against.
    /// </summary>
    private VoiceIslandProjection projection = VoiceIslandProjection.Hidden;

    public VoiceIslandViewModel()
    {
        // Each command pairs an execute delegate with a CanExecute check that reads the current
        // projection; ApplyProjection calls NotifyCanExecuteChanged when the relevant action
        // changes, otherwise bound controls would keep a stale enabled state.
        this.InvokePrimaryActionCommand = new AsyncRelayCommand(
            this.InvokePrimaryAsync,
            this.CanInvokePrimary);
        this.InvokeSecondaryActionCommand = new AsyncRelayCommand(
            this.InvokeSecondaryAsync,
            this.CanInvokeSecondary);
        this.CancelRecordingCommand = new AsyncRelayCommand(
            this.InvokeCancelAsync,
            this.CanInvokeCancel);
        // The action comes from the command parameter, so one command serves every entry in
        // RecoveryActions; a null or disabled parameter makes it unable to execute.
        this.InvokeRecoveryActionCommand = new AsyncRelayCommand<VoiceIslandActionView?>(
            this.InvokeAsync,
            action => action?.IsEnabled == true && this.actionDispatcher is not null);
        // Reads RecoveryCloseAction when it runs rather than capturing it, so it always targets
        // the close action of the current projection.
        this.CloseRecoveryCommand = new AsyncRelayCommand(
            () => this.InvokeAsync(this.projection.RecoveryCloseAction),
            () => this.projection.RecoveryCloseAction?.IsEnabled == true &&
                this.actionDispatcher is not null);
    }

    /// <summary>
    /// Chains to the parameterless constructor so the commands are created first; their delegates
    /// read actionDispatcher only when called, so assigning it afterwards still enables them.
    /// </summary>
    public VoiceIslandViewModel(VoiceIslandActionDispatcher actionDispatcher)
        : this()
    {
        this.actionDispatcher = actionDispatcher
            ?? throw new ArgumentNullException(nameof(actionDispatcher));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IAsyncRelayCommand InvokePrimaryActionCommand { get; }

    public IAsyncRelayCommand InvokeSecondaryActionCommand { get; }

    public IAsyncRelayCommand CancelRecordingCommand { get; }

    public IAsyncRelayCommand<VoiceIslandActionView?> InvokeRecoveryActionCommand { get; }

    public IAsyncRelayCommand CloseRecoveryCommand { get; }

    /// <summary>
    /// The recovery properties read the projection's recovery fields; their Show companions turn
    /// nullable text or an empty list into visibility flags.
    /// </summary>
    public bool IsVoiceRecovery => this.projection.IsVoiceRecoveryLayout;

    public string? RecoveryDetail => this.projection.RecoveryDetail;

    public bool ShowRecoveryDetail => this.RecoveryDetail is not null;

    public string? RecoveryText => this.projection.RecoveryText;

    public VoiceIslandRecoveryLayout RecoveryLayout => this.projection.RecoveryLayout;

    /// <summary>
    /// True only while a recovery content with the microphone title is presented; any other
    /// content, or no presentation at all, yields false.
    /// </summary>
    public bool IsRecoveryMicrophone =>
        this.projection.Scene.Presentation?.Content is IslandVoiceRecoveryContent content &&
        content.Title == VoiceRecoveryTitle.Microphone;

    public bool ShowRecoveryText => this.RecoveryText is not null;

    public FlowDirection RecoveryTextFlowDirection =>
        this.projection.RecoveryTextFlowDirection;

    public bool IsRecoveryProcessing => this.projection.IsRecoveryProcessing;

    /// <summary>
    /// Stays false when reduced motion is requested, so the processing animation runs only when
    /// motion is allowed.
    /// </summary>
    public bool AnimateRecoveryProcessing =>
        this.IsRecoveryProcessing && !this.ReduceMotion;

    public string? RecoveryProcessingText => this.projection.RecoveryProcessingText;

    public IReadOnlyList<VoiceIslandActionView> RecoveryActions =>
        this.projection.RecoveryActions;

    public bool ShowRecoveryActions => this.RecoveryActions.Count > 0;

    public VoiceIslandActionView? RecoveryCloseAction => this.projection.RecoveryCloseAction;

    public bool ShowRecoveryCloseAction => this.RecoveryCloseAction is not null;

    public string AutomationName => this.projection.AutomationName;

    public Uri AnimatedFigureSource => this.projection.AnimatedFigureSource;

    public string FigureSource => this.projection.FigureSource;

    public bool IsCompact => this.projection.IsCompact;

    public bool IsExpanded => this.projection.IsExpanded;

    public bool IsPermission => this.projection.IsPermissionLayout;

    public bool IsListening => this.projection.IsListeningLayout;

    public bool IsRecording => this.projection.IsRecordingLayout;

    public bool IsRecordingTranscript => this.projection.IsRecordingTranscriptLayout;

    public bool ShowsFinishControl => this.projection.ShowsFinishControl;

    public bool IsRewriteStatus => this.projection.IsRewriteStatusLayout;

    public bool IsCopiedToClipboard => this.projection.IsCopiedToClipboardLayout;

    public bool IsShortcutReminder => this.projection.IsShortcutReminderLayout;

    public bool IsDictionaryAutoAdded => this.projection.IsDictionaryAutoAddedLayout;

    public bool IsDictionaryUndoSucceeded => this.projection.IsDictionaryUndoSucceededLayout;

    public bool IsUpdate => this.projection.IsUpdateLayout;

    public bool IsGenericStatus => this.projection.IsGenericStatusLayout;

    public bool IsCancellation => this.projection.IsCancellationLayout;

    public string Message => this.projection.Message;

    public FlowDirection MessageFlowDirection => this.projection.MessageFlowDirection;

    public double NormalizedVoiceLevel => this.projection.NormalizedVoiceLevel;

    /// <summary>
    /// All five bars follow the same voice level; each scale selects a different base height in
    /// VoiceLevelBarHeight, so the bars are uneven but rise together.
    /// </summary>
    public double VoiceLevelBarOneHeight => this.VoiceLevelBarHeight(0.45);

    public double VoiceLevelBarTwoHeight => this.VoiceLevelBarHeight(0.75);

    public double VoiceLevelBarThreeHeight => this.VoiceLevelBarHeight(1);

    public double VoiceLevelBarFourHeight => this.VoiceLevelBarHeight(0.65);

    public double VoiceLevelBarFiveHeight => this.VoiceLevelBarHeight(0.40);

    public double PanelHeight => this.projection.PanelHeight;

    public double PanelWidth => this.projection.PanelWidth;

    public bool ReduceMotion => this.projection.ReduceMotion;

    public string? PrimaryActionText => this.projection.PrimaryAction?.Text;

    public string? PrimaryActionAutomationId => this.projection.PrimaryAction?.AutomationId;

    public bool PrimaryActionEnabled => this.projection.PrimaryAction?.IsEnabled == true;

    public string? SecondaryActionText => this.projection.SecondaryAction?.Text;

    public string? SecondaryActionAutomationId => this.projection.SecondaryAction?.AutomationId;

    public bool SecondaryActionEnabled => this.projection.SecondaryAction?.IsEnabled == true;

    public bool ShowPrimaryAction => this.projection.PrimaryAction is not null;

    public bool ShowSecondaryAction => this.projection.SecondaryAction is not null;

    public bool ShowPermissionClose => this.projection.HasPermissionClose;

    /// <summary>
    /// The secondary action appears inline only when there is no permission close.
    /// </summary>
    public bool ShowInlinePermissionSecondary =>
        this.ShowSecondaryAction && !this.ShowPermissionClose;

    public bool HasPanelActions => this.ShowPrimaryAction || this.ShowSecondaryAction;

    public bool ShowCancelRecordingAction =>
        this.projection.RecordingCancelAction is not null;

    public string? CancelRecordingText =>
        this.projection.RecordingCancelAction?.Text;

    public bool UseAnimatedFigure => this.projection.UseAnimatedFigure;

    public long PresentationGeneration => this.projection.Scene.PresentationGeneration;

    internal IslandSceneSnapshot Scene => this.projection.Scene;

    internal VoiceIslandSemanticState SemanticState => this.projection.SemanticState;

    /// <summary>
    /// Stores the new projection before raising any notification, so handlers and derived getters
    /// such as ShowPermissionClose already read the new state. The old side of each derived value
    /// is rebuilt from previous with the same expression as its getter. Values that share a source,
    /// like the voice level bars or an action's text and state, are notified together by helpers
    /// that also refresh the matching command's CanExecute.
    /// </summary>
    internal void ApplyProjection(VoiceIslandProjection projection)
    {
        // Every getter dereferences the projection, so a null one is rejected before the current
        // projection is replaced.
        ArgumentNullException.ThrowIfNull(projection);
        var previous = this.projection;
        this.projection = projection;
        this.NotifyIfChanged(
            previous.AutomationName,
            projection.AutomationName,
            nameof(AutomationName));
        this.NotifyIfChanged(
            previous.AnimatedFigureSource,
            projection.AnimatedFigureSource,
            nameof(AnimatedFigureSource));
        this.NotifyIfChanged(
            previous.FigureSource,
            projection.FigureSource,
            nameof(FigureSource));
        this.NotifyIfChanged(previous.IsCompact, projection.IsCompact, nameof(IsCompact));
        this.NotifyIfChanged(previous.IsExpanded, projection.IsExpanded, nameof(IsExpanded));
        this.NotifyIfChanged(
            previous.IsListeningLayout,
            projection.IsListeningLayout,
            nameof(IsListening));
        this.NotifyIfChanged(
            previous.IsPermissionLayout,
            projection.IsPermissionLayout,
            nameof(IsPermission));
        this.NotifyIfChanged(
            previous.IsRecordingLayout,
            projection.IsRecordingLayout,
            nameof(IsRecording));
        this.NotifyIfChanged(
            previous.ShowsFinishControl,
            projection.ShowsFinishControl,
            nameof(ShowsFinishControl));
        this.NotifyIfChanged(
            previous.IsRecordingTranscriptLayout,
            projection.IsRecordingTranscriptLayout,
            nameof(IsRecordingTranscript));
        this.NotifyIfChanged(
            previous.IsRewriteStatusLayout,
            projection.IsRewriteStatusLayout,
            nameof(IsRewriteStatus));
        this.NotifyIfChanged(
            previous.IsCopiedToClipboardLayout,
            projection.IsCopiedToClipboardLayout,
            nameof(IsCopiedToClipboard));
        this.NotifyIfChanged(
            previous.IsShortcutReminderLayout,
            projection.IsShortcutReminderLayout,
            nameof(IsShortcutReminder));
        this.NotifyIfChanged(
            previous.IsDictionaryAutoAddedLayout,
            projection.IsDictionaryAutoAddedLayout,
            nameof(IsDictionaryAutoAdded));
        this.NotifyIfChanged(
            previous.IsDictionaryUndoSucceededLayout,
            projection.IsDictionaryUndoSucceededLayout,
            nameof(IsDictionaryUndoSucceeded));
        this.NotifyIfChanged(
            previous.IsUpdateLayout,
            projection.IsUpdateLayout,
            nameof(IsUpdate));
        this.NotifyIfChanged(
            previous.IsGenericStatusLayout,
            projection.IsGenericStatusLayout,
            nameof(IsGenericStatus));
        this.NotifyIfChanged(
            previous.IsCancellationLayout,
            projection.IsCancellationLayout,
            nameof(IsCancellation));
        this.NotifyIfChanged(previous.Message, projection.Message, nameof(Message));
        this.NotifyIfChanged(
            previous.MessageFlowDirection,
            projection.MessageFlowDirection,
            nameof(MessageFlowDirection));
        // One voice level drives six bound values, so the comparison and all six notifications are
        // handled together.
        this.NotifyVoiceLevelIfChanged(
            previous.NormalizedVoiceLevel,
            projection.NormalizedVoiceLevel);
        this.NotifyIfChanged(
            previous.PanelHeight,
            projection.PanelHeight,
            nameof(PanelHeight));
        this.NotifyIfChanged(previous.PanelWidth, projection.PanelWidth, nameof(PanelWidth));
        this.NotifyIfChanged(
            previous.UseAnimatedFigure,
            projection.UseAnimatedFigure,
            nameof(UseAnimatedFigure));
        this.NotifyIfChanged(
            previous.ReduceMotion,
            projection.ReduceMotion,
            nameof(ReduceMotion));
        this.NotifyIfChanged(
            previous.Scene.PresentationGeneration,
            projection.Scene.PresentationGeneration,
            nameof(PresentationGeneration));
        this.NotifyPrimaryActionIfChanged(previous.PrimaryAction, projection.PrimaryAction);
        this.NotifySecondaryActionIfChanged(
            previous.SecondaryAction,
            projection.SecondaryAction);
        // The old value comes from previous and the new one from the getter; both use the same
        // field, so any change in it is detected.
        this.NotifyIfChanged(
            previous.HasPermissionClose,
            this.ShowPermissionClose,
            nameof(ShowPermissionClose));
        // Rebuilds ShowInlinePermissionSecondary for the previous projection. Example: previous
        // had a secondary action and a permission close, the current one drops the close, so false
        // becomes true and the notification fires.
        this.NotifyIfChanged(
            previous.SecondaryAction is not null && !previous.HasPermissionClose,
            this.ShowInlinePermissionSecondary,
            nameof(ShowInlinePermissionSecondary));
        this.NotifyRecordingActionsIfChanged(previous, projection);
        this.NotifyIfChanged(
            previous.IsVoiceRecoveryLayout,
            projection.IsVoiceRecoveryLayout,
            nameof(IsVoiceRecovery));
        this.NotifyIfChanged(
            previous.RecoveryLayout,
            projection.RecoveryLayout,
            nameof(RecoveryLayout));
        // Recomputed against the previous scene, since the IsRecoveryMicrophone getter now reads
        // the new one.
        var isRecoveryMicrophone =
            previous.Scene.Presentation?.Content is IslandVoiceRecoveryContent presentationContent &&
            presentationContent.Title == VoiceRecoveryTitle.Microphone;
        this.NotifyIfChanged(
            isRecoveryMicrophone,
            this.IsRecoveryMicrophone,
            nameof(IsRecoveryMicrophone));
        this.NotifyIfChanged(
            previous.RecoveryDetail,
            projection.RecoveryDetail,
            nameof(RecoveryDetail));
        this.NotifyIfChanged(
            previous.RecoveryDetail is not null,
            this.ShowRecoveryDetail,
            nameof(ShowRecoveryDetail));
        this.NotifyIfChanged(
            previous.RecoveryText,
            projection.RecoveryText,
            nameof(RecoveryText));
        this.NotifyIfChanged(
            previous.RecoveryText is not null,
            this.ShowRecoveryText,
            nameof(ShowRecoveryText));
        this.NotifyIfChanged(
            previous.RecoveryTextFlowDirection,
            projection.RecoveryTextFlowDirection,
            nameof(RecoveryTextFlowDirection));
        this.NotifyIfChanged(
            previous.IsRecoveryProcessing,
            projection.IsRecoveryProcessing,
            nameof(IsRecoveryProcessing));
        // AnimateRecoveryProcessing depends on two fields; rebuilding it for previous lets a
        // change in either processing or reduced motion raise its notification.
        this.NotifyIfChanged(
            previous.IsRecoveryProcessing && !previous.ReduceMotion,
            this.AnimateRecoveryProcessing,
            nameof(AnimateRecoveryProcessing));
        this.NotifyIfChanged(
            previous.RecoveryProcessingText,
            projection.RecoveryProcessingText,
            nameof(RecoveryProcessingText));
        // The lists are compared element by element with default equality, not by reference, so a
        // new list holding equal actions raises nothing; any difference also makes the recovery
        // command re-query CanExecute for its buttons.
        if (!previous.RecoveryActions.SequenceEqual(projection.RecoveryActions))
        {
            this.OnPropertyChanged(nameof(RecoveryActions));
            this.OnPropertyChanged(nameof(ShowRecoveryActions));
            this.InvokeRecoveryActionCommand.NotifyCanExecuteChanged();
        }
        // On change, the close action's value, its visibility flag and its command state are
        // refreshed together.
        if (previous.RecoveryCloseAction != projection.RecoveryCloseAction)
        {
            this.OnPropertyChanged(nameof(RecoveryCloseAction));
            this.OnPropertyChanged(nameof(ShowRecoveryCloseAction));
            this.CloseRecoveryCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Uses double.Equals, so two NaN levels count as equal and do not notify again.
    /// </summary>
    private void NotifyVoiceLevelIfChanged(double previous, double current)
    {
        if (previous.Equals(current))
        {
            return;
        }
        this.OnPropertyChanged(nameof(NormalizedVoiceLevel));
        this.OnPropertyChanged(nameof(VoiceLevelBarOneHeight));
        this.OnPropertyChanged(nameof(VoiceLevelBarTwoHeight));
        this.OnPropertyChanged(nameof(VoiceLevelBarThreeHeight));
        this.OnPropertyChanged(nameof(VoiceLevelBarFourHeight));
        this.OnPropertyChanged(nameof(VoiceLevelBarFiveHeight));
    }

    /// <summary>
    /// Notifies every value derived from the primary action, including HasPanelActions, which also
    /// depends on the secondary action, and makes the command re-query CanInvokePrimary.
    /// </summary>
    private void NotifyPrimaryActionIfChanged(
        VoiceIslandActionView? previous,
        VoiceIslandActionView? current)
    {
        if (previous == current)
        {
            return;
        }
        this.OnPropertyChanged(nameof(PrimaryActionText));
        this.OnPropertyChanged(nameof(PrimaryActionAutomationId));
        this.OnPropertyChanged(nameof(PrimaryActionEnabled));
        this.OnPropertyChanged(nameof(ShowPrimaryAction));
        this.OnPropertyChanged(nameof(HasPanelActions));
        this.InvokePrimaryActionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Same pattern as the primary helper; HasPanelActions is raised from both, because a change on
    /// either side can flip it.
    /// </summary>
    private void NotifySecondaryActionIfChanged(
        VoiceIslandActionView? previous,
        VoiceIslandActionView? current)
    {
        if (previous == current)
        {
            return;
        }
        this.OnPropertyChanged(nameof(SecondaryActionText));
        this.OnPropertyChanged(nameof(SecondaryActionAutomationId));
        this.OnPropertyChanged(nameof(SecondaryActionEnabled));
        this.OnPropertyChanged(nameof(ShowSecondaryAction));
        this.OnPropertyChanged(nameof(HasPanelActions));
        this.InvokeSecondaryActionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only the cancel action feeds the recording controls; a change refreshes their visibility,
    /// their text and the cancel command's enabled state.
    /// </summary>
    private void NotifyRecordingActionsIfChanged(
        VoiceIslandProjection previous,
        VoiceIslandProjection current)
    {
        if (previous.RecordingCancelAction != current.RecordingCancelAction)
        {
            this.OnPropertyChanged(nameof(ShowCancelRecordingAction));
            this.OnPropertyChanged(nameof(CancelRecordingText));
            this.CancelRecordingCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// EqualityComparer&lt;T&gt;.Default handles null references and value types alike, so strings,
    /// enums, doubles and Uri values share one path.
    /// </summary>
    private void NotifyIfChanged<T>(T previous, T current, string propertyName)
    {
        if (!EqualityComparer<T>.Default.Equals(previous, current))
        {
            this.OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// Needs both an enabled primary action and a dispatcher; otherwise the bound control is
    /// disabled.
    /// </summary>
    private bool CanInvokePrimary()
    {
        return this.PrimaryActionEnabled && this.actionDispatcher is not null;
    }

    private bool CanInvokeSecondary()
    {
        return this.SecondaryActionEnabled && this.actionDispatcher is not null;
    }

    private bool CanInvokeCancel()
    {
        return this.projection.RecordingCancelAction?.IsEnabled == true &&
            this.actionDispatcher is not null;
    }

    /// <summary>
    /// Reads the action when it runs, so a projection applied after CanExecute was checked decides
    /// which identity is dispatched.
    /// </summary>
    private Task InvokePrimaryAsync()
    {
        return this.InvokeAsync(this.projection.PrimaryAction);
    }

    private Task InvokeSecondaryAsync()
    {
        return this.InvokeAsync(this.projection.SecondaryAction);
    }

    private Task InvokeCancelAsync()
    {
        return this.InvokeAsync(this.projection.RecordingCancelAction);
    }

    /// <summary>
    /// A null action or a missing dispatcher returns an already completed task, so the command
    /// finishes at once without error.
    /// </summary>
    private Task InvokeAsync(VoiceIslandActionView? action)
    {
        if (action is not null && this.actionDispatcher is not null)
        {
            return this.actionDispatcher.InvokeAsync(action.Identity);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Maps each bar scale to a fixed base height and multiplies it by a level factor running from
    /// 0.62 at level 0 to 1.0 at level 1. Example: level 0.5 gives 0.62 + 0.19 = 0.81, and with
    /// scale 0.75 the height is 9.3 × 0.81 ≈ 7.53.
    /// </summary>
    private double VoiceLevelBarHeight(double scale)
    {
        // The scale is matched by exact double value; 0.40 and any unlisted scale fall to the
        // default, so bars one and five share a base of 3.8.
        var baseHeight = scale switch
        {
            0.45 => 3.8,
            0.75 => 9.3,
            1.0 => 5.8,
            0.65 => 8.4,
            _ => 3.8
        };
        var normalizedHeight = 0.62 + this.projection.NormalizedVoiceLevel * 0.38;
        return baseHeight * normalizedHeight;
    }

    /// <summary>
    /// CallerMemberName supplies the caller's name only when no argument is passed; every call here
    /// passes an explicit nameof value.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
