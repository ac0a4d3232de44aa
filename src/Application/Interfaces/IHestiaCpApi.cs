/*
 * Declares the panel commands the provider's jobs go through, each taking the server to address
 * first. Commands that change state answer only a return code. Listings answer a reply carrying
 * the parsed value. The tests show that a failed listing is asked again for its return code, so
 * callers can tell an unknown user from a broken answer.
 */
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Application.Interfaces;

/// <summary>The panel commands the provider hands its calls to.</summary>
internal interface IHestiaCpApi
{
    /// <summary>
    /// displayName may be blank; the tests show a blank name is left off the command rather than
    /// sent empty.
    /// </summary>
    Task<HestiaCpReturnCode> AddUserAsync(PanelServerConnection server, string userName, string password, string email,
        string package, string displayName, CancellationToken ct);

    /// <summary>
    /// A null ipAddress is left off the command, which leaves the choice of address to the panel.
    /// </summary>
    Task<HestiaCpReturnCode> AddWebDomainAsync(PanelServerConnection server, string userName, string domain, string? ipAddress,
        CancellationToken ct);

    Task<HestiaCpReturnCode> SuspendUserAsync(PanelServerConnection server, string userName, CancellationToken ct);

    Task<HestiaCpReturnCode> UnsuspendUserAsync(PanelServerConnection server, string userName, CancellationToken ct);

    Task<HestiaCpReturnCode> DeleteUserAsync(PanelServerConnection server, string userName, CancellationToken ct);

    Task<HestiaCpReturnCode> ChangePackageAsync(PanelServerConnection server, string userName, string package, CancellationToken ct);

    Task<HestiaCpReturnCode> ChangePasswordAsync(PanelServerConnection server, string userName, string password, CancellationToken ct);

    Task<HestiaCpReply<HestiaCpUser>> GetUserAsync(PanelServerConnection server, string userName, CancellationToken ct);

    Task<HestiaCpReply<IReadOnlyList<HestiaCpUser>>> ListUsersAsync(PanelServerConnection server, CancellationToken ct);

    Task<HestiaCpReply<IReadOnlyList<string>>> ListWebDomainsAsync(PanelServerConnection server, string userName, CancellationToken ct);

    Task<HestiaCpReply<IReadOnlyList<HestiaCpPackage>>> ListPackagesAsync(PanelServerConnection server, CancellationToken ct);

    Task<HestiaCpReply<string>> GetVersionAsync(PanelServerConnection server, CancellationToken ct);

    Task<HestiaCpReply<IReadOnlyList<HestiaCpSystemIp>>> ListSystemIpsAsync(PanelServerConnection server, CancellationToken ct);

    Task<HestiaCpReply<IReadOnlyList<string>>> ListShellsAsync(PanelServerConnection server, CancellationToken ct);

    /// <summary>
    /// The shell should be one that ListShellsAsync returns; the tests show create and
    /// change-package fetch that list before calling this.
    /// </summary>
    Task<HestiaCpReturnCode> ChangeUserShellAsync(PanelServerConnection server, string userName, string shell, CancellationToken ct);

    /// <summary>
    /// A failing code here does not fail account creation, as the tests show with NotExist.
    /// </summary>
    Task<HestiaCpReturnCode> ScheduleLetsEncryptAsync(PanelServerConnection server, string userName, string domain, CancellationToken ct);
}
