using System.Globalization;
using System.Windows.Data;

namespace Mivatro.Desktop;

/// <summary>
/// True when the listed plan (first value) is the selected plan (second value).
/// </summary>
internal sealed class UpgradePlanSelectedConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Length == 2 && Equals(values[0], values[1]);

    /// <summary>
    /// Display only; two-way bindings are not supported.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
