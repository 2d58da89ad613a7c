namespace Mivatro.Application;

/// <summary>
/// Names one attached runtime keyboard consumer; a replacement gets a new id and a higher generation.
/// </summary>
public readonly record struct RuntimeKeyboardConsumerToken(Guid ConsumerId, long ConsumerGeneration);
