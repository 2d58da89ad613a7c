/*
 * Records one text delivery diagnostic event, synchronously and with no result.
 */
namespace Mivatro.Application;

public interface ITextDeliveryDiagnostics
{
    void Record(TextDeliveryDiagnosticEvent diagnostic);
}
