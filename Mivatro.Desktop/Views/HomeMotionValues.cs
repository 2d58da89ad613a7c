/*
 * Turns home-screen statistics into seven numbers for animated counters and back into nine display
 * strings. Read fixes the index order that Format expects. HomeMotionSession holds one such
 * seven-value array with a played flag and a generation number.
 */
namespace Mivatro.Desktop.Views;

internal sealed class HomeMotionSession {
    public bool Played { get; set; }
    public int Generation { get; set; } = -1;
    public double[] Values { get; set; } = new double[7];
}

internal static class HomeMotionValues {
    internal static double[] Read(HomeViewModel home) => [
        Minutes(home.TotalDictationSeconds),
        home.DictatedWordCount,
        Minutes(home.TimeSavedSeconds),
        home.AverageWordsPerMinute,
        home.ActiveDays,
        home.CurrentStreak,
        home.LongestStreak];

    /// <summary>
    /// Rounds to whole minutes with halves rounded up, so 90 seconds gives 1.5 and then 2.
    /// </summary>
    static double Minutes(int seconds) => Math.Round(seconds / 60.0, MidpointRounding.AwayFromZero);

    internal static string[] Format(double[] values, double[] target, System.Globalization.CultureInfo culture) {
        static string Whole(double value, System.Globalization.CultureInfo culture) =>
            Math.Floor(Math.Max(0, value)).ToString("0", culture);
        (string Primary, string Secondary) Duration(
            double[] values, int index, System.Globalization.CultureInfo culture) {
            var total = Math.Floor(Math.Max(0, values[index]));
            // The target value, not the current one, picks the layout, so a count rising past 60
            // keeps one shape. For example, 135 minutes splits into "2" and "15".
            return target[index] >= 60
                ? (Whole(total / 60, culture), Whole(total % 60, culture))
                : (Whole(total, culture), "");
        }
        var total = Duration(values, 0, culture);
        var saved = Duration(values, 2, culture);
        // Once the target reaches 1000, 1234 words shows as "1.2K".
        var words = target[1] >= 1000
            ? (values[1] / 1000.0).ToString("0.#", culture) + "K"
            : Whole(values[1], culture);
        return [total.Primary, total.Secondary, words, saved.Primary, saved.Secondary,
            Whole(values[3], culture), Whole(values[4], culture),
            Whole(values[5], culture), Whole(values[6], culture)];
    }
}
