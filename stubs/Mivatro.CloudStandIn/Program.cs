// Entry point of the cloud stand-in: `dotnet run --project stubs/Mivatro.CloudStandIn -- --port 5080`.
namespace Mivatro.CloudStandIn;

internal static class Program
{
    private static void Main(string[] args) => CloudStandInHost.Create(args).Run();
}
