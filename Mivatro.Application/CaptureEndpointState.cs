namespace Mivatro.Application;

/// <summary>State of one recording endpoint as the audio system reports it.</summary>
public enum CaptureEndpointState
{
    Active,
    Disabled,
    Missing,
    Invalid
}
