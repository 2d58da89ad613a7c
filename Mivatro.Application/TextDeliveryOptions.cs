/*
 * Holds three time spans for text delivery, checked once in the constructor: each must be
 * positive, and the reserve and the modifier wait must both be strictly shorter than the operation
 * timeout.
 */
namespace Mivatro.Application;

public sealed class TextDeliveryOptions
{
    public TextDeliveryOptions(
        TimeSpan operationTimeout,
        TimeSpan permanentCopyReserve,
        TimeSpan modifierWait)
    {
        if (operationTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(operationTimeout));
        }

        // A reserve equal to the timeout also throws; Default's 500 ms against 3 s passes.
        if (permanentCopyReserve <= TimeSpan.Zero || permanentCopyReserve >= operationTimeout)
        {
            throw new ArgumentOutOfRangeException(nameof(permanentCopyReserve));
        }

        // Default's 150 ms passes, while a 3 s wait would throw.
        if (modifierWait <= TimeSpan.Zero || modifierWait >= operationTimeout)
        {
            throw new ArgumentOutOfRangeException(nameof(modifierWait));
        }

        OperationTimeout = operationTimeout;
        PermanentCopyReserve = permanentCopyReserve;
        ModifierWait = modifierWait;
    }

    public static TextDeliveryOptions Default { get; } = new(
        TimeSpan.FromSeconds(3),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(150));

    public TimeSpan ModifierWait { get; }

    public TimeSpan OperationTimeout { get; }

    public TimeSpan PermanentCopyReserve { get; }
}
