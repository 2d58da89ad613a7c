/*
 * Names the endpoint that capture will actually use, either as the system default or as an
 * explicit endpoint. Unlike a selection, both kinds must carry a concrete, non-blank EndpointId.
 * Each factory checks this with a throw expression inside the constructor call, so no instance can
 * be built with a blank ID.
 */
namespace Mivatro.Application;

public sealed record EffectiveCaptureTarget
{
    public EffectiveCaptureTargetKind Kind { get; }
    public string EndpointId { get; }

    private EffectiveCaptureTarget(
        EffectiveCaptureTargetKind kind,
        string endpointId)
    {
        Kind = kind;
        EndpointId = endpointId;
    }

    /// <summary>
    /// The system default kind still needs a concrete ID; for example, "" or "   " throws
    /// ArgumentException naming endpointId before any object is created.
    /// </summary>
    public static EffectiveCaptureTarget SystemDefault(
        string endpointId)
    {
        return new EffectiveCaptureTarget(
            EffectiveCaptureTargetKind.SystemDefault,
            string.IsNullOrWhiteSpace(endpointId)
                ? throw new ArgumentException(
                    "An endpoint ID is required.",
                    nameof(endpointId))
                : endpointId);
    }

    public static EffectiveCaptureTarget Endpoint(
        string endpointId)
    {
        return new EffectiveCaptureTarget(
            EffectiveCaptureTargetKind.Endpoint,
            string.IsNullOrWhiteSpace(endpointId)
                ? throw new ArgumentException(
                    "An endpoint ID is required.",
                    nameof(endpointId))
                : endpointId);
    }
}
