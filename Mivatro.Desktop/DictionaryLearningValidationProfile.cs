/*
 * Holds fixed Windows dictionary observer budgets of 3 s, 5 s and 500 ms.
 */
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal static class DictionaryLearningValidationProfile
{
    internal static WindowsDictionaryObserverBudgets ObserverBudgets { get; } = new(
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromMilliseconds(500));
}
