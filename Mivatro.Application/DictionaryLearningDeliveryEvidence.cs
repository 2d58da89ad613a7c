namespace Mivatro.Application;

/// <summary>
/// What delivery saw of the field it typed into: the control and its text right after insertion.
/// </summary>
public sealed record DictionaryLearningDeliveryEvidence(
    DictionaryLearningTarget Target,
    DictionaryLearningBaseline Baseline);
