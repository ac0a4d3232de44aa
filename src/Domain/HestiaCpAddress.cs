namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Exceptions;

/// <summary>Resolves the HestiaCP control panel address from the server record: the host is required, the
/// port defaults to HestiaCP's documented panel port.</summary>
public static class HestiaCpAddress
{
    private const int DefaultPort = 8083;
    private const int MinPort = 1;
    private const int MaxPort = 65535;

    private const string ApiPath = "/api/";
    private const string LoginPath = "/login/";

    /// <summary>Builds the JSON API endpoint address for the server.</summary>
    public static Uri ApiUri(string host, int? port, bool useSsl) =>
        Build(host, port, useSsl, ApiPath);

    /// <summary>Builds the HestiaCP login page URL for the server.</summary>
    public static string LoginUrl(string host, int? port, bool useSsl) =>
        Build(host, port, useSsl, LoginPath).AbsoluteUri;

    private static Uri Build(string host, int? port, bool useSsl, string path)
    {
        // A null or blank host is rejected here, before any address is built.
        if (string.IsNullOrWhiteSpace(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown)
            throw new HestiaCpServerSettingException("The server host is not a valid host name or address.");

        var effectivePort = port ?? DefaultPort;
        // A null port matches neither pattern, so only a supplied port is range-checked.
        if (port is < MinPort or > MaxPort)
            throw new HestiaCpServerSettingException($"The server port is outside {MinPort} to {MaxPort}.");

        return new UriBuilder(
                useSsl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                host,
                effectivePort,
                path).Uri;
    }
}
