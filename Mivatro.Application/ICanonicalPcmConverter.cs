/*
 * Converts source bytes and passes output to onPcm rather than returning it; disposable.
 */
namespace Mivatro.Application;

public interface ICanonicalPcmConverter : IDisposable
{
    void Convert(ReadOnlyMemory<byte> source, Action<ReadOnlyMemory<byte>> onPcm);
}
