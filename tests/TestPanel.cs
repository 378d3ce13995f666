using DirectAdmin.StandIn;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Application;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Tests;

/// <summary>
/// The stand-in DirectAdmin server on a free loopback port, fresh from its starting state, and the provider created
/// as the example creates it.
/// </summary>
internal sealed class TestPanel : IAsyncDisposable, IPanelTransport
{
    /// <summary>The stand-in server.</summary>
    private readonly WebApplication _app;

    /// <summary>The client the transport hands out.</summary>
    private readonly HttpClient _http = new();

    /// <summary>Keeps the started server and builds the provider on it.</summary>
    private TestPanel(WebApplication app, TimeProvider time)
    {
        _app = app;
        Server = new PanelServerConnection("s1", app.Urls.First(), "admin", "admin-pass", null);
        Provider = new DirectAdminProvisioningProvider(new ConfigurationBuilder().Build(),
            NullLogger<DirectAdminProvisioningProvider>.Instance, this, time);
    }

    /// <summary>The stand-in's connection, signed in as its administrator.</summary>
    public PanelServerConnection Server { get; }

    /// <summary>The provider under test.</summary>
    public DirectAdminProvisioningProvider Provider { get; }

    /// <summary>Starts the stand-in; the provider runs on the given clock, or the system's.</summary>
    public static async Task<TestPanel> StartAsync(TimeProvider? time = null)
    {
        var app = DirectAdminStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new TestPanel(app, time ?? TimeProvider.System);
    }

    /// <summary>The service of an account of that name.</summary>
    public static PanelService Service(string? username) => new("svc", username);

    /// <summary>A real API client signed in with the given connection.</summary>
    public DirectAdminApiClient Client(PanelServerConnection server)
        => new(_http, DirectAdminEndpoint.TryCreate(server)!, new PluginHttp(TimeProvider.System), NullLogger.Instance);

    /// <inheritdoc />
    public HttpClient CreateClient(PanelServerConnection server) => _http;

    /// <inheritdoc />
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
