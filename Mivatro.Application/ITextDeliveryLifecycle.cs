/*
 * Two quiesce-and-cleanup contracts with identical shapes. Only the first makes its tokens
 * optional, so callers of the platform contract must pass a token explicitly.
 */
namespace Mivatro.Application;

public interface ITextDeliveryLifecycle
{
    Task QuiesceAsync(CancellationToken cancellationToken = default);

    Task CleanupAsync(CancellationToken cancellationToken = default);
}

public interface ITextDeliveryPlatformLifecycle
{
    Task QuiesceAsync(CancellationToken cancellationToken);

    Task CleanupAsync(CancellationToken cancellationToken);
}
