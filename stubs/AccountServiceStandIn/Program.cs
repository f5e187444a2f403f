// Stand-in account and social service for Lanraro: `dotnet run --project stubs/AccountServiceStandIn` listens on
// http://127.0.0.1:5080 (or --urls http://127.0.0.1:PORT); point account-service.json's Url at that address.
await AccountServiceStandIn.StandIn.Build(args).RunAsync();
