/*
 * Changes the app's formatting and UI culture at runtime, and restores the cultures the process
 * had when the "system" option is chosen. The parameterless constructor captures the current and
 * default thread cultures, so it must run before anything changes them. Apply resolves the target
 * cultures, then runs ApplyCore on the WPF dispatcher thread. ApplyCore records the choice, sets
 * the cultures, relabels the open windows and then raises CultureChanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace Mivatro.Desktop;

internal sealed class UiCultureController : IUiCultureController
{
    private readonly CultureInfo _userCulture;
    private readonly CultureInfo _userUiCulture;
    private readonly CultureInfo _userDefaultThreadCulture;
    private readonly CultureInfo _userDefaultThreadUiCulture;

    public UiCultureController()
        : this(
            CultureInfo.CurrentCulture,
            CultureInfo.CurrentUICulture,
            CultureInfo.DefaultThreadCurrentCulture,
            CultureInfo.DefaultThreadCurrentUICulture)
    {
    }

    internal UiCultureController(
        CultureInfo userCulture,
        CultureInfo userUiCulture,
        CultureInfo? userDefaultThreadCulture,
        CultureInfo? userDefaultThreadUiCulture)
    {
        _userCulture = userCulture ?? throw new ArgumentNullException(nameof(userCulture));
        _userUiCulture = userUiCulture ?? throw new ArgumentNullException(nameof(userUiCulture));
        // The default thread cultures may be null, which means none was set; choosing "system"
        // writes that null back.
        _userDefaultThreadCulture = userDefaultThreadCulture;
        _userDefaultThreadUiCulture = userDefaultThreadUiCulture;
    }

    public event EventHandler<UiCultureChangedEventArgs>? CultureChanged;

    public bool Apply(string? interfaceLanguageId)
    {
        CultureInfo culture;
        CultureInfo uiCulture;
        CultureInfo? defaultThreadCulture;
        CultureInfo? defaultThreadUiCulture;

        try
        {
            // Localization-lint-allow: internal interface-language option id.
            if (string.Equals(interfaceLanguageId, "system", StringComparison.Ordinal))
            {
                culture = _userCulture;
                uiCulture = _userUiCulture;
                defaultThreadCulture = _userDefaultThreadCulture;
                defaultThreadUiCulture = _userDefaultThreadUiCulture;
            }
            else
            {
                // One culture then serves for formatting, UI text and new threads; for example
                // "de-DE" sets all four to German (Germany). An unknown name returns false below
                // with nothing changed.
                culture = CultureInfo.GetCultureInfo(interfaceLanguageId!);
                uiCulture = culture;
                defaultThreadCulture = culture;
                defaultThreadUiCulture = culture;
            }
        }
        catch (CultureNotFoundException)
        {
            return false;
        }

        var application = System.Windows.Application.Current;
        // CurrentCulture belongs to each thread, so the change is made on the UI thread. Invoke
        // waits until it finishes, and the calling thread keeps its own culture.
        if (application is not null && !application.Dispatcher.CheckAccess())
        {
            application.Dispatcher.Invoke(() => ApplyCore(culture, uiCulture, defaultThreadCulture, defaultThreadUiCulture));
        }
        else
        {
            ApplyCore(culture, uiCulture, defaultThreadCulture, defaultThreadUiCulture);
        }

        return true;
    }

    private void ApplyCore(
        CultureInfo culture,
        CultureInfo uiCulture,
        CultureInfo? defaultThreadCulture,
        CultureInfo? defaultThreadUiCulture)
    {
        // This is set first, so windows built by CultureChanged handlers already find the new
        // selection.
        UiCultureState.Selected = new UiCultureState.Selection(culture, uiCulture);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = defaultThreadCulture;
        CultureInfo.DefaultThreadCurrentUICulture = defaultThreadUiCulture;

        if (System.Windows.Application.Current is { } application)
        {
            // Sets FrameworkElement.Language on every open window, which their elements inherit, so
            // bindings and converters format with the chosen culture. Windows opened later take it
            // from UiCultureState when they are built.
            var language = XmlLanguage.GetLanguage(uiCulture.IetfLanguageTag);
            foreach (Window window in application.Windows)
            {
                window.Language = language;
            }
        }

        // The event fires after all state is set, on the thread that ran ApplyCore, and it carries
        // the UI culture rather than the formatting culture.
        CultureChanged?.Invoke(this, new UiCultureChangedEventArgs(uiCulture));
    }
}
