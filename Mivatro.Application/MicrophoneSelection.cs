/*
 * Records the microphone choice: either the system default with no ID, or an explicit endpoint
 * whose ID must not be blank.
 */
namespace Mivatro.Application;

public sealed record MicrophoneSelection
{
    public MicrophoneSelectionKind Kind { get; }
    public string? EndpointId { get; }

    private MicrophoneSelection(
        MicrophoneSelectionKind kind,
        string? endpointId)
    {
        Kind = kind;
        EndpointId = endpointId;
    }

    /// <summary>
    /// EndpointId is null here, so consumers must check Kind before reading it.
    /// </summary>
    public static MicrophoneSelection SystemDefault()
    {
        return new MicrophoneSelection(
            MicrophoneSelectionKind.SystemDefault,
            null);
    }

    public static MicrophoneSelection Endpoint(string endpointId)
    {
        // A null, empty or whitespace ID throws ArgumentException before construction.
        return new MicrophoneSelection(
            MicrophoneSelectionKind.Endpoint,
            string.IsNullOrWhiteSpace(endpointId)
                ? throw new ArgumentException(
                    "An endpoint ID is required.",
                    nameof(endpointId))
                : endpointId);
    }
}
