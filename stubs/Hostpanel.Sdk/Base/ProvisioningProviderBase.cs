// A stand-in of the host's SDK: the base class the host's provisioning providers derive from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

public abstract class ProvisioningProviderBase
{
    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        Logger = logger;
    }

    protected ILogger Logger { get; }
}
