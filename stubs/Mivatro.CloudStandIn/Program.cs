// Entry point of the cloud stand-in: `dotnet run --project stubs/Mivatro.CloudStandIn -- --port 5080`.
Mivatro.CloudStandIn.CloudStandInHost.Create(args).Run();
