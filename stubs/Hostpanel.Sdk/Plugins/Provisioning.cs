// A stand-in of the host's SDK: what the host hands a provisioning plug-in.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel server a job runs against, as the host stores it.</summary>
public sealed record PanelServerConnection
{
    public required string ServerId { get; init; }
    public required string Hostname { get; init; }
    public int? Port { get; init; }
    public bool UseSsl { get; init; }
    public string? IpAddress { get; init; }
    public string? AccessHash { get; init; }
}

public static class PanelServerAddress
{
    /// <summary>The root address of the server: scheme://host:port/.</summary>
    /// <exception cref="ArgumentException">The host is blank or unusable, or the port is outside 1 to 65535.</exception>
    public static Uri BaseUri(PanelServerConnection server, int defaultPort)
    {
        if (string.IsNullOrWhiteSpace(server.Hostname) || Uri.CheckHostName(server.Hostname) == UriHostNameType.Unknown)
        {
            throw new ArgumentException("The server host is not a host name or address.", nameof(server));
        }

        var port = server.Port ?? defaultPort;
        if (port is < 1 or > 65535)
        {
            throw new ArgumentException("The server port is outside 1 to 65535.", nameof(server));
        }

        return new UriBuilder(server.UseSsl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, server.Hostname, port, "/").Uri;
    }
}

/// <summary>Makes the HTTP clients a plug-in talks to a server with; the host hands it in.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection server);
}

public sealed record PanelService(string ServiceId, string? ProvisioningRef);

public sealed record PanelClient(string Name, string? Email);

public sealed record PanelPackage(string Name);

public sealed record PanelCreateAccountContext
{
    public required PanelServerConnection Server { get; init; }
    public required PanelService Service { get; init; }
    public required PanelClient Client { get; init; }
    public required PanelPackage Package { get; init; }
    public PanelAccountLevel Level { get; init; }
    public required string Username { get; init; }
    public required string Password { get; init; }
    public required string DomainName { get; init; }
    public IReadOnlyDictionary<string, string> ProductOptions { get; init; } = new Dictionary<string, string>();
}

public record PanelAccountContext
{
    public required PanelServerConnection Server { get; init; }
    public required PanelService Service { get; init; }
}

public sealed record PanelSuspendContext : PanelAccountContext;

public sealed record PanelTerminateContext : PanelAccountContext;

public sealed record PanelSsoContext : PanelAccountContext;

public sealed record PanelChangePackageContext : PanelAccountContext
{
    public required PanelPackage Package { get; init; }
    public IReadOnlyDictionary<string, string> ProductOptions { get; init; } = new Dictionary<string, string>();
}

public sealed record PanelChangePasswordContext : PanelAccountContext
{
    public required string NewPassword { get; init; }
}

public record PanelTestConnectionContext
{
    public required PanelServerConnection Server { get; init; }
}

public sealed record PanelListPackagesContext : PanelTestConnectionContext;

public sealed record PanelListAccountsContext : PanelTestConnectionContext
{
    public PanelAccountLevel Level { get; init; }
}

public sealed record PanelAccount(string Username, string? EmailAddress, PanelAccountStatus Status, string? Package, string LoginUrl);

public sealed record PanelUsage(long? DiskUsedBytes, long? DiskLimitBytes, long? BandwidthUsedBytes, long? BandwidthLimitBytes,
    DateTimeOffset ReadAt)
{
    public int? DomainsUsed { get; init; }
    public int? DomainsLimit { get; init; }
    public int? MailboxesUsed { get; init; }
    public int? MailboxesLimit { get; init; }
    public int? DatabasesUsed { get; init; }
    public int? DatabasesLimit { get; init; }
}

public sealed record PanelPackageDetails(string Name, long? DiskLimitBytes, long? BandwidthLimitBytes, long? MinimumDiskBytes,
    int? MailboxesLimit, int? DatabasesLimit, int? DomainsLimit);

public sealed record PanelLoginDetails(string UserName, string? Password, string? Domain, string? ServerAddress, string LoginUrl);
