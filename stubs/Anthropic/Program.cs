// A stand-in for Anthropic's Messages API (Anthropic can't be had here): POST /v1/messages, working the
// Customer Service tools from each request.
//   dotnet run --project stubs/Anthropic -- [address, http://127.0.0.1:5400]
using TorbeRex.Stubs.Anthropic;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5400";
var app = AnthropicServer.Build(url);
await app.StartAsync();
Console.WriteLine($"Anthropic's stand-in is at {url}: set TORBEREX_ANTHROPIC_URL={url}");
await app.WaitForShutdownAsync();
