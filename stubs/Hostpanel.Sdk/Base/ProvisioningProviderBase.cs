// Stand-in for the host panel's plugin SDK: the base class a provisioning plugin derives from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>What every provisioning plugin keeps: its id, its configuration and its logger.</summary>
public abstract class ProvisioningProviderBase
{
    /// <summary>Keeps the plugin's id, configuration and logger.</summary>
    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        PluginId = pluginId;
        Configuration = configuration;
        Logger = logger;
    }

    /// <summary>The plugin's id.</summary>
    public string PluginId { get; }

    /// <summary>The configuration the host handed in.</summary>
    protected IConfiguration Configuration { get; }

    /// <summary>The logger the host handed in.</summary>
    protected ILogger Logger { get; }
}
