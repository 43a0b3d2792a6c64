// The studio's stand-in program (TorbeRex Studio is the host program and is not rebuilt here): it loads
// the plug-in, opens its saved mailbox as the page would, and serves the plug-in's agent tools.
//   dotnet run --project stubs/TorbeRex.Studio -- <data folder> [address, http://127.0.0.1:5151]
using TorbeRex.CustomerService;
using TorbeRex.Studio;
using TorbeRex.Studio.Sdk;

if (args.Length == 0)
{
    Console.Error.WriteLine("Give the studio's data folder, and the address to serve on (http://127.0.0.1:5151).");
    return 2;
}
var host = new StudioHost(args[0]);
var url = args.Length > 1 ? args[1] : "http://127.0.0.1:5151";
var plugin = new CustomerServicePlugin();
plugin.Initialize(host);
foreach (var view in plugin.Views)
    Console.WriteLine($"Page: {view.Title} ({view.Description}); a WPF page, not opened here.");

// The page is WPF and can't open here, so the saved mailbox is opened as its Canvas opens it.
var store = host.Storage(CustomerServicePlugin.Id);
var config = store.Load<CsConfig>("config");
if (!config.Configured)
    Console.WriteLine($"Customer Service is not set up: there is no {Path.Combine(host.Folder, CustomerServicePlugin.Id, "config.json")}.");
else
{
    var session = new CsSession(host, store, config);
    try
    {
        await session.OpenAsync(interactive: true);
        Console.WriteLine($"Opened {config.Account!.Address}: {session.Queue.Count} messages in the queue.");
    }
    catch (Exception ex) { Console.WriteLine($"The mailbox {config.Account!.Address} did not open: {ex.Message}"); }
}

var app = StudioServer.Build(host, plugin, url);
app.Lifetime.ApplicationStopping.Register(plugin.Shutdown);
await app.StartAsync();
Console.WriteLine($"The agent endpoint is at {host.Agent.Url}. Connect an agent: {host.Agent.ClaudeCommand}");
await app.WaitForShutdownAsync();
return 0;
