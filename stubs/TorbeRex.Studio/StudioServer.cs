// The studio's stand-in (TorbeRex Studio is the host program and is not rebuilt here): it does the
// host's part for a plug-in's agent tools and no more.
using ModelContextProtocol.Protocol;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.Studio;

/// <summary>The studio's agent endpoint: a plug-in's tools and instructions over MCP's streamable HTTP.</summary>
public static class StudioServer
{
    public static WebApplication Build(StudioHost host, IStudioPlugin plugin, string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<IStudioHost>(host);
        builder.Services
            .AddMcpServer(o => o.ServerInstructions = plugin.AgentInstructions)
            .WithHttpTransport()
            .WithTools(toolTypes: plugin.AgentTools)
            // A tool words its errors for the agent (with tokens where privacy is on): they reach the
            // agent as they are, and not as the SDK's "An error occurred invoking …".
            .WithRequestFilters(f => f.AddCallToolFilter(next => async (request, ct) =>
            {
                try { return await next(request, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var cause = ex is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : ex;
                    return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = cause.Message }] };
                }
            }));
        var app = builder.Build();
        app.MapMcp("/mcp");
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            host.Agent.Url = url.TrimEnd('/') + "/mcp";
            host.Agent.Listening = true;
        });
        app.Lifetime.ApplicationStopping.Register(() => host.Agent.Listening = false);
        return app;
    }
}
