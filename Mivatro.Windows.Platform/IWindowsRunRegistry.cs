/*
 * Reads, writes and deletes named string values; GetValue may return null.
 */
namespace Mivatro.Windows.Platform;

internal interface IWindowsRunRegistry
{
    string? GetValue(string valueName);
    void SetValue(string valueName, string value);
    void DeleteValue(string valueName);
}
