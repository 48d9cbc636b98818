// Runs the stand-ins by hand (see WebHost.cs and QueryServer.cs):
//   dotnet run --project stubs/ServerStub -- <content folder> [query port]
using ServerStub;

var contentFolder = args.Length > 0 ? args[0] : ".";
var queryPort = args.Length > 1 ? int.Parse(args[1]) : 7777;

using var web = new WebHost(contentFolder);
web.Start();
using var query = new QueryServer("Stand-in server", players: 12, maxPlayers: 100, passworded: false, queryPort);
query.Start();

Console.WriteLine($"Serving {Path.GetFullPath(contentFolder)} at {web.BaseUrl}");
Console.WriteLine($"Manifest public key (SyncService.ManifestPublicKeyOverride): {web.PublicKey}");
Console.WriteLine($"Session server (SessionService.ApiBaseUrl): {web.SessionApiUrl}");
Console.WriteLine($"Status query on 127.0.0.1:{query.Port}: \"Stand-in server\", 12 / 100 players, no password");
Console.WriteLine("Ctrl+C stops.");
await Task.Delay(Timeout.Infinite);
