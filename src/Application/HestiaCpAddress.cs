using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Application;

/// <summary>
/// Derives the HestiaCP endpoints from a server's record fields and its HestiaCP
/// port setting: the API under <c>/api/</c>, the panel login under
/// <c>/login/</c>.
/// </summary>
public static class HestiaCpAddress
{
    /// <summary>HestiaCP's default management port.</summary>
    private const int DefaultPort = 8083;

    /// <summary>
    /// The leading slash makes the path root-relative when combined, so any path on the base is
    /// replaced. The trailing slash keeps later relative segments under api/.
    /// </summary>
    private const string ApiPath = "/api/";
    private const string LoginPath = "/login/";

    /// <summary>
    /// Resolves the API endpoint from the server's record fields and its HestiaCP
    /// port setting (default 8083).
    /// </summary>
    /// <param name="server">The stored server-record projection.</param>
    /// <returns>The absolute API endpoint.</returns>
    /// <exception cref="HestiaCpServerSettingException">The port setting does not name a usable port.</exception>
    public static Uri ApiUri(PanelServerConnection server) => Build(server, ApiPath);

    /// <summary>
    /// Resolves the panel login URL from the same inputs.
    /// </summary>
    /// <param name="server">The stored server-record projection.</param>
    /// <returns>The absolute panel login URL.</returns>
    /// <exception cref="HestiaCpServerSettingException">The port setting does not name a usable port.</exception>
    public static string LoginUrl(PanelServerConnection server) => Build(server, LoginPath).AbsoluteUri;

    private static Uri Build(PanelServerConnection server, string path)
    {
        // Declared outside the try so only BaseUri's failures are translated; the combine below
        // stays outside it.
        Uri root;
        try
        {
            // The SDK composes the scheme and root; a record field that cannot sit behind the
            // scheme (an exotic host, or a scheme pasted into the host box) or a port outside
            // the range reads as a stored setting the admin can correct.
            root = PanelServerAddress.BaseUri(server, DefaultPort);
        }
        catch (ArgumentException)
        {
            // The message names neither host nor port, and the ArgumentException is not carried
            // along.
            throw new Domain.Exceptions.HestiaCpServerSettingException(
                "The server host or port cannot name a HestiaCP panel.");
        }

        // A root of host port 8083 resolves to that host's :8083/api/.
        return new Uri(root, path);
    }
}
