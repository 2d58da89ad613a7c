namespace Mivatro.Application;

/// <summary>State of one context slot. Success and Reliable name a slot read with a value.</summary>
public enum ContextSlotStatus
{
    Unavailable,
    Available,
    Empty,
    Success = Available,
    Reliable = Available
}
