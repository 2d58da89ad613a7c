/*
 * Exception that exposes a Failure value alongside the usual exception data.
 */
namespace Mivatro.Application;

public sealed class TypelessDictionaryImportException : Exception
{
    public TypelessDictionaryImportFailure Failure { get; }
}
