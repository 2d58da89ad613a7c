namespace Mivatro.Application;

/// <summary>
/// Names of the keys the user pressed, as DictionaryLearningPolicy.IsInterestedKey reads them.
/// </summary>
public sealed record DictionaryKeyboardActivity(IReadOnlyList<string> Keys);
