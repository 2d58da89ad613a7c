/*
 * Opens a URI in the system browser and returns whether that worked.
 */
namespace Mivatro.Windows.Platform;

public interface ISystemBrowserLauncher
{
    bool Open(Uri uri);
}
