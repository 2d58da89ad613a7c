/*
 * Localizes a price text that the billing provider supplies together with its billing period. It
 * renders the en-US price string around a marker to learn the text that follows the amount. It
 * then strips that suffix from the provider text and renders the remaining amount with the
 * binding's culture. Any mismatch returns the provider text unchanged: other inputs, an unknown
 * period, a template that does not start with the amount, or a different suffix.
 */
using System.Globalization;
using System.Windows.Data;

using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

internal sealed class UpgradePriceDisplayConverter : IMultiValueConverter
{
    private const string AmountPlaceholder = "__mivatro_amount__";

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        string providerAmount;
        UpgradeBillingPeriod period;

        if (!TryGetInputs(values, out providerAmount, out period))
        {
            // When the inputs do not fit, a string first value is still shown as it is; otherwise
            // the result is empty.
            return values.FirstOrDefault() as string ?? string.Empty;
        }

        var template = GetLocalizedTemplate(period);
        if (template is null || !template.StartsWith(AmountPlaceholder, StringComparison.Ordinal))
        {
            return providerAmount;
        }

        // For example, a template of "__mivatro_amount__ / month" and a provider amount of "$4.99
        // / month" share the suffix " / month", which leaves "$4.99" to be re-rendered in the UI
        // culture.
        var currencySuffix = template[AmountPlaceholder.Length..];
        // Case is ignored, so "$49.99 / Month" still matches " / month" and leaves "$49.99", which
        // is passed on as text and never parsed.
        if (!providerAmount.EndsWith(currencySuffix, StringComparison.OrdinalIgnoreCase))
        {
            return providerAmount;
        }

        var amount = providerAmount[..^currencySuffix.Length].TrimEnd();

        return period switch
        {
            UpgradeBillingPeriod.Monthly => MivatroStrings.App.Desktop.Upgrade.PricePerMonth(amount, culture),
            UpgradeBillingPeriod.Yearly => MivatroStrings.App.Desktop.Upgrade.PricePerYear(amount, culture),
            _ => providerAmount
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();

    private static bool TryGetInputs(object[] values, out string providerAmount, out UpgradeBillingPeriod period)
    {
        providerAmount = null!;
        period = default;

        if (values.Length < 2 || values[0] is not string providerAmountValue || values[1] is not UpgradeBillingPeriod billingPeriod)
        {
            return false;
        }

        providerAmount = providerAmountValue;
        period = billingPeriod;
        return true;
    }

    private static string? GetLocalizedTemplate(UpgradeBillingPeriod period)
    {
        // The template is always en-US, so the suffix check compares against the en-US wording
        // whatever the UI culture is.
        var neutralCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        var sampleAmount = AmountPlaceholder;
        var result = period switch
        {
            UpgradeBillingPeriod.Monthly => MivatroStrings.App.Desktop.Upgrade.PricePerMonth(sampleAmount, neutralCulture),
            UpgradeBillingPeriod.Yearly => MivatroStrings.App.Desktop.Upgrade.PricePerYear(sampleAmount, neutralCulture),
            _ => null
        };

        return result;
    }
}
