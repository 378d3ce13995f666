// Stand-in DirectAdmin server: dotnet run --project stubs/DirectAdmin -- --urls http://127.0.0.1:2222
await DirectAdmin.StandIn.DirectAdminStandIn.Build(args).RunAsync();
