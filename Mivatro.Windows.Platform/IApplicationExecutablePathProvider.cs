/*
 * Supplies one executable path string to the callers that need it.
 */
namespace Mivatro.Windows.Platform;

internal interface IApplicationExecutablePathProvider
{
    string GetExecutablePath();
}
