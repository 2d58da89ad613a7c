/*
 * Splits analytics into small contracts: the event client, plus separate interfaces for account
 * changes, local diagnostics, local state, delivery lifecycle, voice context lookup and update
 * tracking.
 */
namespace Mivatro.Application;

public interface IAnalyticsClient
{
    void Capture(AnalyticsEvent analyticsEvent);

    void Identify(string userId);

    void Reset();
}

public interface IAnalyticsAccountLifecycle
{
    void AccountChanged(string userId);
}

public interface IAnalyticsLocalDiagnostics
{
    /// <summary>
    /// eventId is optional and defaults to null, so a caller may report a code alone.
    /// </summary>
    void Observe(string code, string? eventId = null);
}

public interface IAnalyticsLocalState
{
    string? ReadLocalState(string key);
}

public interface IAnalyticsDeliveryLifecycle
{
    Task PersistAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// StopAsync returns an AnalyticsDeliveryReport, and Report exposes one without awaiting.
    /// </summary>
    Task<AnalyticsDeliveryReport> StopAsync(CancellationToken cancellationToken = default);

    AnalyticsDeliveryReport Report { get; }
}

public interface IAnalyticsVoiceContextSource
{
    AnalyticsVoiceContext? FindVoiceContext(string flowId);
}

public interface IAnalyticsUpdateTracking
{
    Task RecordUpdateScheduledAsync(AnalyticsEvent scheduledEvent, string targetVersion, CancellationToken cancellationToken);

    Task ConfirmUpdateAsync(string currentVersion, CancellationToken cancellationToken);
}
