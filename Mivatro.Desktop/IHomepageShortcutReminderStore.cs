/*
 * Persists whether the homepage shortcut reminder has been shown, with an async query and an async
 * mark.
 */
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Desktop.Views;

namespace Mivatro.Desktop;

internal interface IHomepageShortcutReminderStore
{
    Task<bool> IsShownAsync();

    Task MarkShownAsync();
}
