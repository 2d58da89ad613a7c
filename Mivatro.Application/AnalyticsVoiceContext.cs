#nullable enable

namespace Mivatro.Application;

/// <summary>
/// Safe typed source shared by native voice surfaces.
/// </summary>
public sealed record class AnalyticsVoiceContext(
    AnalyticsContext Context,
    string SessionId,
    string FlowContext);
