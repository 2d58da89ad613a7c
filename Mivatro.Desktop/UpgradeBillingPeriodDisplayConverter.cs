/*
 * Turns a billing period, bound as the first value of a multi-binding, into its localized label.
 * No values, a value of another type or an unknown period give an empty string. Converting back
 * throws, so the binding must be one-way.
 */
using System.Globalization;
using System.Windows.Data;

using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

internal sealed class UpgradeBillingPeriodDisplayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        UpgradeBillingPeriod period;
        if (values.Length == 0 || values[0] is not UpgradeBillingPeriod)
        {
            return string.Empty;
        }

        period = (UpgradeBillingPeriod)values[0];
        return period switch
        {
            UpgradeBillingPeriod.Monthly => MivatroStrings.App.Desktop.Upgrade.Monthly,
            UpgradeBillingPeriod.Yearly => MivatroStrings.App.Desktop.Upgrade.Yearly,
            _ => string.Empty
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
