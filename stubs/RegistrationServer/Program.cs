// Stand-in for the registration server: `dotnet run --project stubs/RegistrationServer -- --urls http://127.0.0.1:5080`.
RegistrationServer.Build(args).Run();
