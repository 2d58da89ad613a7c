/*
 * Represents one selectable history retention choice, holding its policy and title, with
 * observable selection state that starts selectable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed partial class HistoryRetentionOption : ObservableObject
{
    [ObservableProperty]
    private bool _canSelect;

    [ObservableProperty]
    private bool _isSelected;

    public HistoryRetentionOption(
        HistoryRetentionPolicy policy,
        string title)
    {
        Policy = policy;
        Title = title;
        // Setting the field directly avoids a change notification during construction.
        _canSelect = true;
    }

    public HistoryRetentionPolicy Policy { get; }

    public string Title { get; }

    public string DisplayName
        => Title;

    /// <summary>
    /// The id embeds the string form of Policy.
    /// </summary>
    public string AutomationId
        => $"History.Retention.Option.{Policy}";
}
