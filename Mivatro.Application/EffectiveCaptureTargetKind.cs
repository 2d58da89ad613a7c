/*
 * Two capture target kinds; SystemDefault is 0 and so the default.
 */
namespace Mivatro.Application;

public enum EffectiveCaptureTargetKind
{
    SystemDefault,
    Endpoint
}
