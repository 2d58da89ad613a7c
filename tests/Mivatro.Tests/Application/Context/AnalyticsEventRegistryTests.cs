using Mivatro.Application;

namespace Mivatro.Tests.Application.Context;

public class AnalyticsEventRegistryTests
{
    /// <summary>
    /// Builds an event with only operation_id and operation set, so acceptance depends only on the
    /// event name and whether the operation belongs to that name's family.
    /// </summary>
    static bool Accepts(string name, string operation) => AnalyticsEventRegistry.TryCreateProperties(
        new AnalyticsEvent(name, AnalyticsProperties.Empty
            .Set("operation_id", AnalyticsValue.Identifier(Guid.NewGuid()))
            .Set("operation", AnalyticsValue.Text(operation))), out _);

    [Fact]
    public void OperationEventsAcceptOnlyTheirFamilyOperationsAndKnownNames()
    {
        Assert.True(Accepts("mivatro.history.operation_started", AnalyticsOperations.Copy));
        // Copy belongs to the history family, so the same operation under a dictionary event name
        // is refused.
        Assert.False(Accepts("mivatro.dictionary.operation_started", AnalyticsOperations.Copy));
        Assert.False(Accepts("mivatro.history.operation_exploded", AnalyticsOperations.Copy));
    }
}
