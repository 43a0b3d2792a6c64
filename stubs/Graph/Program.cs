// A stand-in for Microsoft Graph's mail API (Graph can't be had here): the calls GraphMailbox makes,
// over mailboxes loaded from a folder of .eml files.
//   dotnet run --project stubs/Graph -- <folder of .eml files> [address, http://127.0.0.1:5300] [mailbox …]
// The first mailbox (cs@localhost by default) is /me; every mailbox is also /users/{address}.
using TorbeRex.Stubs.Graph;

if (args.Length == 0)
{
    Console.Error.WriteLine("Give the folder of .eml files, the address to serve on, and the mailboxes.");
    return 2;
}
var url = args.Length > 1 ? args[1] : "http://127.0.0.1:5300";
var app = GraphServer.Build(args[0], url, args.Length > 2 ? args[2..] : ["cs@localhost"]);
await app.StartAsync();
Console.WriteLine($"Graph's stand-in is at {url}/v1.0: set TORBEREX_GRAPH_URL={url}/v1.0");
await app.WaitForShutdownAsync();
return 0;
