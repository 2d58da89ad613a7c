/*
 * Holds one analytics property value tagged with its kind. It can be built only through factories
 * that validate the input.
 */
namespace Mivatro.Application;

public readonly record struct AnalyticsValue
{
    private AnalyticsValue(AnalyticsValueKind kind, object value) { Kind = kind; _value = value; }
    public AnalyticsValueKind Kind { get; }
    private readonly object? _value;
    /// <summary>
    /// A default instance has a null field, so Value returns an empty string.
    /// </summary>
    public object Value => _value ?? string.Empty;
    public static AnalyticsValue Text(string value) => new(AnalyticsValueKind.String, value ?? throw new ArgumentNullException(nameof(value)));
    public static AnalyticsValue Integer(long value) => new(AnalyticsValueKind.Int64, value);
    /// <summary>
    /// NaN and infinities are rejected.
    /// </summary>
    public static AnalyticsValue Number(double value) => double.IsFinite(value) ? new(AnalyticsValueKind.Double, value) : throw new ArgumentOutOfRangeException(nameof(value));
    public static AnalyticsValue Boolean(bool value) => new(AnalyticsValueKind.Boolean, value);
    /// <summary>
    /// An empty Guid is rejected. Other Guids are stored as hyphenated text.
    /// </summary>
    public static AnalyticsValue Identifier(Guid value) => value == Guid.Empty ? throw new ArgumentOutOfRangeException(nameof(value)) : Text(value.ToString("D"));
    /// <summary>
    /// A value with no defined name, such as a combination of flags, throws.
    /// </summary>
    public static AnalyticsValue Enumeration<T>(T value) where T : struct, Enum => Text(Enum.GetName(value) ?? throw new ArgumentOutOfRangeException(nameof(value)));
    /// <summary>
    /// Invariant culture keeps number formatting the same whatever the machine's locale.
    /// </summary>
    public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
}
