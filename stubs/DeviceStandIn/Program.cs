// Stand-in for a multifunction device (no device can be had here). Starts the one-box web server
// of DeviceStandIn.cs and prints where it listens, e.g.
//   dotnet run --project stubs/DeviceStandIn -- --mode boxapp --folder ./scans --password 1234
var app = DeviceStandIn.Build(args);
await app.StartAsync();
Console.WriteLine($"Device stand-in ({app.Configuration["mode"] ?? "legacy"}) listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();
