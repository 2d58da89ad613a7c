namespace Mivatro.Windows.Platform;

/// <summary>
/// One clipboard format copied out of the clipboard; Data is zeroed when the snapshot is dropped.
/// </summary>
internal sealed record WindowsClipboardFormatData(ushort Format, byte[] Data);
