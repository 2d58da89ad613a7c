/*
 * Two external destinations; AppStore is 0 and so the default.
 */
namespace Mivatro.Application;

public enum ExternalDestination
{
    AppStore,
    GooglePlay
}
