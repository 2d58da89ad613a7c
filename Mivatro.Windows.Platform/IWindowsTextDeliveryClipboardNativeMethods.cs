/*
 * Clipboard calls for text delivery: setup, cleanup, sequence number, a byte-bounded snapshot of
 * every format, open, close, empty, raw and Unicode writes, and a text comparison.
 */
namespace Mivatro.Windows.Platform;

internal interface IWindowsTextDeliveryClipboardNativeMethods
{
    void Initialize();
    void Cleanup();
    uint GetSequenceNumber();
    bool TryMaterializeAllFormats(int maximumBytes, out IReadOnlyList<WindowsClipboardFormatData> formats);
    bool TryOpen();
    void Close();
    bool Empty();
    bool TrySetFormat(ushort format, byte[] data);
    bool TrySetUnicodeText(string text);
    bool UnicodeTextEquals(string text);
}
