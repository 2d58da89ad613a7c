/*
 * Remembers which version a prompt was shown for; loading may return null.
 */
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal interface IUpdatePromptStateStore
{
    string? LoadPromptedVersion();

    void SavePromptedVersion(string version);
}
