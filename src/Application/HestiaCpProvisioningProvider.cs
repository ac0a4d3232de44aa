/*
 * Turns the SDK's provisioning calls into HestiaCP commands and maps each panel return code back
 * onto an SDK outcome. Each public operation first finds its account through TryReference, then
 * checks its inputs and product options locally, and only then calls the panel through the single
 * API client built in the constructor. A create runs in a fixed order: it adds the user, then the
 * web domain, then sets the shell, then queues a certificate. A failed domain or shell step
 * deletes the new user again, while an account that already exists is completed in place. Refusals
 * are logged through Refusal or RefusedOption, which hand back the SDK reason to return.
 */
using System.Diagnostics.CodeAnalysis;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.HestiaCp.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Application;

/// <summary>A provisioning provider that creates and controls accounts on HestiaCP.</summary>
/// <remarks>
/// The provider performs no network I/O of its own: every call is handed to
/// <see cref="IHestiaCpApi"/>. What stays here is decision making: whether an existing
/// account may be completed in place, what is refused before a command is attempted, and
/// which SDK outcome a panel answer stands for.
/// </remarks>
public sealed class HestiaCpProvisioningProvider : ProvisioningProviderBase,
    IProvisioningPanelLoginPlugin, IProvisioningPanelPackagesPlugin
{
    /// <summary>The <c>kind</c> this provider is selected by.</summary>
    public const string PluginId = "hestiacp";

    /// <summary>
    /// The only route to the panel. It is built once in the constructor and shared by every
    /// operation, so the provider itself keeps no per-account state between calls.
    /// </summary>
    private readonly IHestiaCpApi _api;
    /// <summary>
    /// The clock used for usage readings. It is the same clock the API client was given, so both
    /// read the same time.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>Creates the provider the plugin host resolves.</summary>
    /// <param name="configuration">Passed on to the provider base.</param>
    /// <param name="logger">Receives the decisions the provider takes.</param>
    /// <param name="transport">Carries the requests to a panel.</param>
    public HestiaCpProvisioningProvider(IConfiguration configuration, ILogger<HestiaCpProvisioningProvider> logger, IPanelTransport transport)
        : this(configuration, logger, transport, TimeProvider.System)
    {
    }

    /// <summary>
    /// The public constructor comes here with the system clock, and a caller that needs a fixed
    /// clock can pass its own. Both the client and the usage mapping then read that clock.
    /// </summary>
    internal HestiaCpProvisioningProvider(
        IConfiguration configuration,
        ILogger<HestiaCpProvisioningProvider> logger,
        IPanelTransport transport,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        // These checks run before the client is built, so a null transport or clock fails at
        // construction and not on the first panel call.
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(time);

        _api = new HestiaCpApiClient(transport, time);
        _time = time;
    }

    /// <summary>
    /// Creates the user, adds its domain and, when both succeed, sets its shell and queues its
    /// certificate. An account that already existed is not created again, but it is still
    /// completed: a service retried after a half-failed create must walk to a working site.
    /// </summary>
    public async Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct)
    {
        // The refusals below run in order, and the first one that applies decides the result. None
        // of them sends a command to the panel, except the option checks, which only list the
        // panel's addresses and shells.
        var server = context.Server;

        // A reseller create is refused outright with Rejected rather than created as a plain user.
        if (context.Level == PanelAccountLevel.Reseller)
        {
            Logger.LogWarning(
                "Create refused for service {ServiceId} on server {ServerId}: HestiaCP has no reseller accounts",
                context.Service.ServiceId,
                server.ServerId);
            return PanelCreateResult.Refused(PanelRefusalReason.Rejected);
        }

        // The e-mail is checked here first, because a blank address gets its own log message.
        // InputRefusal then checks whether a non-blank address can be sent.
        var email = context.Client.Email;
        if (string.IsNullOrWhiteSpace(email))
        {
            Logger.LogWarning(
                "Create refused for service {ServiceId} on server {ServerId}: the client has no e-mail address",
                context.Service.ServiceId,
                server.ServerId);
            return PanelCreateResult.Refused(PanelRefusalReason.Rejected);
        }

        // The pattern takes a non-null reason from InputRefusal and uses it as both the log detail
        // and the refusal.
        if (InputRefusal(context, email) is { } bad)
        {
            Logger.LogWarning(
                "Create refused for service {ServiceId} on server {ServerId}: an input is not acceptable ({Reason})",
                context.Service.ServiceId,
                server.ServerId,
                bad);
            return PanelCreateResult.Refused(bad);
        }

        // The pattern binds the problem only when Read reports something other than None. When it
        // reports None, options holds the parsed values used from here on.
        if (HestiaCpOrderOptions.Read(context.ProductOptions, out var options) is not HestiaCpOptionProblem.None and var problem)
        {
            Logger.LogWarning(
                "Create refused for service {ServiceId} on server {ServerId}: a product option is not acceptable ({Problem})",
                context.Service.ServiceId,
                server.ServerId,
                problem);
            // Only an address problem gets its own reason. A shell or any other option problem
            // becomes Rejected.
            return PanelCreateResult.Refused(problem == HestiaCpOptionProblem.IpAddress
                ? PanelRefusalReason.InvalidIpAddress
                : PanelRefusalReason.Rejected);
        }

        // This checks the options against what the panel lists, before the user exists, so a bad
        // address or shell never leaves a half-made account behind.
        if (await OptionRefusalAsync(context, options, ct) is { } badOption)
        {
            return PanelCreateResult.Refused(badOption);
        }

        // The login address is worked out once, because both the new-account and the
        // existing-account results carry it.
        var loginUrl = HestiaCpAddress.LoginUrl(server);

        // Package and client name go straight to the panel here. Whether the package exists is
        // left to the panel's return code, which ForNewUser maps.
        var created = await _api.AddUserAsync(server, context.Username, context.Password, email, context.Package.Name, context.Client.Name, ct);
        // Exists does not end the create. ExistingAccountAsync completes that account and reports
        // AlreadyExists instead of Created.
        if (created == HestiaCpReturnCode.Exists)
        {
            return await ExistingAccountAsync(context, options, loginUrl, ct);
        }

        // Any other non-Ok code means no user was made, so there is nothing to roll back.
        if (created != HestiaCpReturnCode.Ok)
        {
            return PanelCreateResult.Refused(Refusal(nameof(CreateAccountAsync), server, context.Service, created, HestiaCpRefusals.ForNewUser(created)));
        }

        // A null IpAddress option is passed through as it stands, and the address choice is left
        // to the API client and the panel.
        var domain = await _api.AddWebDomainAsync(server, context.Username, context.DomainName, options.IpAddress, ct);
        if (domain != HestiaCpReturnCode.Ok)
        {
            // The rollback runs before the refusal is returned. If the delete itself fails,
            // RollBackNewUserAsync throws instead, so the caller gets an exception rather than
            // this refusal.
            await RollBackNewUserAsync(context, ct);
            return PanelCreateResult.Refused(Refusal(nameof(CreateAccountAsync), server, context.Service, domain, HestiaCpRefusals.ForDomain(domain)));
        }

        // A null shell leaves the panel's default shell in place. A shell that is set has already
        // been checked against the panel's list by OptionRefusalAsync.
        if (options.Shell is { } shell)
        {
            var shellCode = await _api.ChangeUserShellAsync(server, context.Username, shell, ct);
            if (shellCode != HestiaCpReturnCode.Ok)
            {
                await RollBackNewUserAsync(context, ct);
                return PanelCreateResult.Refused(Refusal(nameof(CreateAccountAsync), server, context.Service, shellCode, HestiaCpRefusals.ForOther(shellCode)));
            }
        }

        // The certificate step never fails the create, because ScheduleCertificateAsync only logs
        // when queuing fails. So Created is returned as soon as the user and domain exist.
        await ScheduleCertificateAsync(context, options, ct);
        return PanelCreateResult.Created(context.Username, loginUrl);
    }

    /// <summary>Suspends the account.</summary>
    public async Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct)
    {
        // A reference that cannot be sent reads as NotFound. A blank reference throws inside
        // TryReference.
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        var code = await _api.SuspendUserAsync(context.Server, userName, ct);
        // Suspended means the account was already suspended, so the request counts as already done
        // and not as a failure.
        return code switch
        {
            HestiaCpReturnCode.Ok => PanelActionResult.Done(),
            HestiaCpReturnCode.Suspended => PanelActionResult.AlreadyDone(),
            HestiaCpReturnCode.NotExist => PanelActionResult.NotFound(),
            _ => PanelActionResult.Refused(Refusal(nameof(SuspendAccountAsync), context.Server, context.Service, code, HestiaCpRefusals.ForOther(code))),
        };
    }

    /// <summary>Unsuspends the account.</summary>
    public async Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct)
    {
        // Suspend and unsuspend use the same lookup, and each maps only its own already-done code
        // to AlreadyDone.
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        var code = await _api.UnsuspendUserAsync(context.Server, userName, ct);
        return code switch
        {
            HestiaCpReturnCode.Ok => PanelActionResult.Done(),
            HestiaCpReturnCode.Unsuspended => PanelActionResult.AlreadyDone(),
            HestiaCpReturnCode.NotExist => PanelActionResult.NotFound(),
            _ => PanelActionResult.Refused(Refusal(nameof(UnsuspendAccountAsync), context.Server, context.Service, code, HestiaCpRefusals.ForOther(code))),
        };
    }

    /// <summary>
    /// Terminates the account, which removes its data as well.
    /// An absent account is already where the termination wants it.
    /// </summary>
    public async Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct)
    {
        // Termination treats a reference that cannot be sent as already done, where the other
        // operations report NotFound.
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.AlreadyDone();
        }

        var code = await _api.DeleteUserAsync(context.Server, userName, ct);
        // For any code other than Ok or NotExist, the arm re-reads the user. If the panel now
        // reports the user as gone, the termination counts as done anyway. Only a user that still
        // exists, or cannot be read, ends in a refusal.
        return code switch
        {
            HestiaCpReturnCode.Ok => PanelActionResult.Done(),
            HestiaCpReturnCode.NotExist => PanelActionResult.AlreadyDone(),
            _ when await _api.GetUserAsync(context.Server, userName, ct) is { Code: HestiaCpReturnCode.NotExist } => PanelActionResult.AlreadyDone(),
            _ => PanelActionResult.Refused(Refusal(nameof(TerminateAccountAsync), context.Server, context.Service, code, HestiaCpRefusals.ForOther(code))),
        };
    }

    /// <summary>Changes the account's package, and its shell when a shell option was given.</summary>
    public async Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        // The package name is checked before anything is sent. An unsendable name gets
        // InvalidPackage, the same reason as a package the panel does not list.
        var package = context.Package.Name;
        if (!HestiaCpArgument.IsSendable(package))
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidPackage);
        }

        // Unlike the create, every option problem here, the address included, becomes Rejected.
        if (HestiaCpOrderOptions.Read(context.ProductOptions, out var options) is not HestiaCpOptionProblem.None and var problem)
        {
            Logger.LogWarning(
                "Package change for service {ServiceId} on server {ServerId} refused: a product option is not acceptable ({Problem})",
                context.Service.ServiceId,
                context.Server.ServerId,
                problem);
            return PanelActionResult.Refused(PanelRefusalReason.Rejected);
        }

        // The current record decides which of the two changes are still needed, so repeating a
        // finished change only reads the account.
        var current = await _api.GetUserAsync(context.Server, userName, ct);
        if (!current.TryGet(out var user))
        {
            return current.Code == HestiaCpReturnCode.NotExist
                ? PanelActionResult.NotFound()
                : PanelActionResult.Refused(Refusal(nameof(ChangePackageAsync), context.Server, context.Service, current.Code, HestiaCpRefusals.ForOther(current.Code)));
        }

        // Names are compared ordinally, so a package name that differs only in case counts as a
        // change.
        var packageDone = string.Equals(user.Package, package, StringComparison.Ordinal);
        // wantedShell is null when no shell option was given or the account already has that
        // shell. For example, options.Shell /bin/sh against a current /bin/bash yields /bin/sh,
        // while /bin/bash against /bin/bash yields null.
        var wantedShell = string.Equals(user.Shell, options.Shell, StringComparison.Ordinal) ? null : options.Shell;
        // With nothing to change, the call ends here and no listing is fetched.
        if (packageDone && wantedShell is null)
        {
            return PanelActionResult.AlreadyDone();
        }

        // A shell the panel does not list is refused before the package is changed.
        if (wantedShell is not null && await ShellRefusalAsync(nameof(ChangePackageAsync), context.Server, context.Service, wantedShell, ct) is { } unlisted)
        {
            return PanelActionResult.Refused(unlisted);
        }

        // The package changes before the shell. If the shell change then fails, the package stays
        // changed, and a retry finds packageDone true and only redoes the shell.
        if (!packageDone && await PackageRefusalAsync(context, userName, package, ct) is { } refused)
        {
            return PanelActionResult.Refused(refused);
        }

        // The shell was already checked against the panel's list above, so a failure here is the
        // panel's own answer, mapped by ForOther.
        if (wantedShell is not null)
        {
            var shellCode = await _api.ChangeUserShellAsync(context.Server, userName, wantedShell, ct);
            if (shellCode != HestiaCpReturnCode.Ok)
            {
                return PanelActionResult.Refused(Refusal(nameof(ChangePackageAsync), context.Server, context.Service, shellCode, HestiaCpRefusals.ForOther(shellCode)));
            }
        }

        return PanelActionResult.Done();
    }

    /// <summary>
    /// Returns null after the package was changed, or the reason to refuse. The package must appear
    /// in the panel's list, matched by exact ordinal name, before the change is sent.
    /// </summary>
    private async Task<PanelRefusalReason?> PackageRefusalAsync(
        PanelChangePackageContext context,
        string userName,
        string package,
        CancellationToken ct)
    {
        var listed = await _api.ListPackagesAsync(context.Server, ct);
        if (!listed.TryGet(out var packages))
        {
            return Refusal(nameof(ChangePackageAsync), context.Server, context.Service, listed.Code, HestiaCpRefusals.ForOther(listed.Code));
        }

        // An unlisted package is refused without a return code, so Refusal does not log it.
        if (!packages.Any(candidate => string.Equals(candidate.Name, package, StringComparison.Ordinal)))
        {
            return PanelRefusalReason.InvalidPackage;
        }

        var changed = await _api.ChangePackageAsync(context.Server, userName, package, ct);
        return changed == HestiaCpReturnCode.Ok
            ? null
            : Refusal(nameof(ChangePackageAsync), context.Server, context.Service, changed, HestiaCpRefusals.ForPackage(changed));
    }

    /// <summary>Changes the account's password.</summary>
    public async Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct)
    {
        // NotFound for a reference that cannot be sent keeps this in line with suspend and package
        // change.
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        // The new password is checked before any panel call. One that cannot be sent is refused
        // with InvalidPassword and never reaches the panel.
        if (!HestiaCpArgument.IsSendable(context.NewPassword))
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidPassword);
        }

        var code = await _api.ChangePasswordAsync(context.Server, userName, context.NewPassword, ct);
        return code switch
        {
            HestiaCpReturnCode.Ok => PanelActionResult.Done(),
            HestiaCpReturnCode.NotExist => PanelActionResult.NotFound(),
            _ => PanelActionResult.Refused(Refusal(nameof(ChangePasswordAsync), context.Server, context.Service, code, HestiaCpRefusals.ForPassword(code))),
        };
    }

    /// <summary>Single sign-on links are not supported by this provider.</summary>
    public Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct)
    {
        // No panel call is made, so the answer does not depend on the server or the service.
        return Task.FromResult(PanelSsoResult.NotSupported());
    }

    /// <summary>Reads the account's usage from its own record.</summary>
    public async Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelUsageResult.NotFound();
        }

        // Usage is read from the user record alone, and the current time from _time goes into the
        // mapping along with it.
        var user = await _api.GetUserAsync(context.Server, userName, ct);
        if (user.TryGet(out var account))
        {
            return PanelUsageResult.Read(HestiaCpAccountMapper.ToUsage(account, _time.GetUtcNow()));
        }

        // NotFound is kept apart from other codes, so a deleted account reads as missing and not
        // as refused.
        return user.Code == HestiaCpReturnCode.NotExist
            ? PanelUsageResult.NotFound()
            : PanelUsageResult.Refused(Refusal(nameof(GetUsageAsync), context.Server, context.Service, user.Code, HestiaCpRefusals.ForOther(user.Code)));
    }

    /// <summary>
    /// Lists users over the configured access key, reads the panel version and counts the
    /// accounts that are not administrative.
    /// </summary>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context, CancellationToken ct)
    {
        var server = context.Server;

        // Without a key nothing can be tried: be explicit about it rather than ask the
        // panel to refuse.
        if (string.IsNullOrWhiteSpace(server.AccessHash))
        {
            // With no access key, NotConfigured is returned and no request is sent.
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured);
        }

        // Return codes become outcomes through ConnectionOutcome, and thrown failures through the
        // two catch clauses below.
        try
        {
            // Listing users is the first call, so a failure there is the one that shows whether
            // the key is accepted.
            var listed = await _api.ListUsersAsync(server, ct);
            if (!listed.TryGet(out var accounts))
            {
                Logger.LogWarning("Connection test of server {ServerId} answered {ReturnCode}", server.ServerId, listed.Code);
                return PanelConnectionTestResult.Failed(ConnectionOutcome(listed.Code));
            }

            // The version is read only after the listing works, and its own failure code is mapped
            // the same way.
            var version = await _api.GetVersionAsync(server, ct);
            if (!version.TryGet(out var panelVersion))
            {
                Logger.LogWarning("Connection test of server {ServerId} answered {ReturnCode} reading the version", server.ServerId, version.Code);
                return PanelConnectionTestResult.Failed(ConnectionOutcome(version.Code));
            }

            // Administrative users are left out of the count, matching what ListAccountsAsync
            // returns.
            var accountCount = accounts.Count(user => !user.IsAdministrator);
            // An empty version string becomes null in the result.
            return PanelConnectionTestResult.Connected(string.IsNullOrEmpty(panelVersion) ? null : panelVersion, accountCount);
        }
        catch (HestiaCpAccessRejectedException exception)
        {
            // The access-rejected exception is caught ahead of the general clause, so a refused
            // key reports NotAuthenticated and not ConnectionFailed.
            Logger.LogWarning("Connection test of server {ServerId} was refused: {Reason}", server.ServerId, exception.Message);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotAuthenticated);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancelled test rethrow instead of reporting a failed connection.
            // Any other exception, while ct is not cancelled, counts as an unreachable panel.
            Logger.LogWarning(exception, "Connection test of server {ServerId} could not reach the panel", server.ServerId);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);
        }
    }

    /// <summary>
    /// Lists the panel's accounts, leaving out the administrative ones. HestiaCP has no
    /// reseller accounts, so listing as a reseller finds nothing to list.
    /// </summary>
    public async Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct)
    {
        // A reseller listing returns an empty page and makes no panel call.
        if (context.Level == PanelAccountLevel.Reseller)
        {
            return PanelAccountListResult.Page(Array.Empty<PanelAccount>(), null);
        }

        var listed = await _api.ListUsersAsync(context.Server, ct);

        if (!listed.TryGet(out var users))
        {
            Logger.LogWarning("Listing accounts of server {ServerId} answered {ReturnCode}", context.Server.ServerId, listed.Code);
            return PanelAccountListResult.Refused(HestiaCpRefusals.ForOther(listed.Code));
        }

        var loginUrl = HestiaCpAddress.LoginUrl(context.Server);
        // The whole filtered list goes into one page, sorted ordinally by user name, with every
        // account sharing the same login address.
        return PanelAccountListResult.Page(users
            .Where(user => !user.IsAdministrator)
            .OrderBy(user => user.Name, StringComparer.Ordinal)
            .Select(user => HestiaCpAccountMapper.ToAccount(user, loginUrl))
            .ToList(), null);
    }

    /// <summary>
    /// The address an account is logged in under is its first domain, which HestiaCP keeps
    /// in the web list rather than in the user record.
    /// </summary>
    public async Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();
        }

        // The web domain list is read instead of the user record, because the login domain lives
        // there.
        var listed = await _api.ListWebDomainsAsync(context.Server, userName, ct);
        if (!listed.TryGet(out var domains))
        {
            return listed.Code == HestiaCpReturnCode.NotExist
                ? ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound()
                : ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(Refusal(nameof(GetLoginDetailsAsync), context.Server, context.Service, listed.Code, HestiaCpRefusals.ForOther(listed.Code)));
        }

        var server = context.Server;
        // No password is returned, and Domain is null when the user has no web domains.
        return ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(new PanelLoginDetails(
            UserName: userName,
            Password: null,
            Domain: domains.FirstOrDefault(),
            ServerAddress: server.IpAddress,
            LoginUrl: HestiaCpAddress.LoginUrl(server)));
    }

    /// <summary>Lists every package of the panel, ordered by name.</summary>
    public async Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(
        PanelListPackagesContext context,
        CancellationToken ct)
    {
        // The panel's package list is returned in full, with nothing filtered out.
        var listed = await _api.ListPackagesAsync(context.Server, ct);

        if (!listed.TryGet(out var packages))
        {
            Logger.LogWarning("Listing packages of server {ServerId} answered {ReturnCode}", context.Server.ServerId, listed.Code);
            return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(HestiaCpRefusals.ForOther(listed.Code));
        }

        // Sorting is ordinal, so uppercase names come before lowercase ones.
        return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Done(
            packages
                .OrderBy(package => package.Name, StringComparer.Ordinal)
                .Select(HestiaCpAccountMapper.ToPackageDetails)
                .ToList());
    }

    /// <summary>
    /// Completes an account that AddUser reported as existing, and returns AlreadyExists with the
    /// domain the account really has. Nothing here rolls back, because the user was not made by
    /// this call.
    /// </summary>
    private async Task<PanelCreateResult> ExistingAccountAsync(
        PanelCreateAccountContext context,
        HestiaCpOrderOptions options,
        string loginUrl,
        CancellationToken ct)
    {
        // The listing is read for context.Username, the name from the create, and not through the
        // service reference.
        var listed = await _api.ListWebDomainsAsync(context.Server, context.Username, ct);
        if (!listed.TryGet(out var domains))
        {
            return PanelCreateResult.Refused(Refusal(nameof(CreateAccountAsync), context.Server, context.Service, listed.Code, HestiaCpRefusals.ForOther(listed.Code)));
        }

        // Only the first listed domain is used. If the account already has a domain, even one that
        // differs from the requested one, no new domain is added, and that domain is the one
        // reported.
        var existing = domains.FirstOrDefault();
        var domainAdded = false;
        // When the account has no domain yet, the requested domain is added and reported in its
        // place.
        if (existing is null)
        {
            var added = await _api.AddWebDomainAsync(context.Server, context.Username, context.DomainName, options.IpAddress, ct);
            if (added != HestiaCpReturnCode.Ok)
            {
                return PanelCreateResult.Refused(Refusal(nameof(CreateAccountAsync), context.Server, context.Service, added, HestiaCpRefusals.ForDomain(added)));
            }

            existing = context.DomainName;
            domainAdded = true;
        }

        // The service may be retried after a half-failed attempt that got as far as the user,
        // so the shell is put where the options ask for it.
        if (options.Shell is { } shell)
        {
            // The shell is set again even when the account may already have it, so the result
            // depends only on the options given and not on how far the earlier attempt got.
            var shellCode = await _api.ChangeUserShellAsync(context.Server, context.Username, shell, ct);
            if (shellCode != HestiaCpReturnCode.Ok)
            {
                return PanelCreateResult.Refused(Refusal(nameof(CreateAccountAsync), context.Server, context.Service, shellCode, HestiaCpRefusals.ForOther(shellCode)));
            }
        }

        // A certificate is queued only for a domain added by this call. An existing domain is left
        // as it is.
        if (domainAdded)
        {
            await ScheduleCertificateAsync(context, options, ct);
        }

        return PanelCreateResult.AlreadyExists(context.Username, existing, loginUrl);
    }

    /// <summary>
    /// Returns a reason to refuse the create, or null when the address and shell options fit this
    /// panel. It is called before AddUser, so the username here has not yet been created by this
    /// call.
    /// </summary>
    private async Task<PanelRefusalReason?> OptionRefusalAsync(
        PanelCreateAccountContext context,
        HestiaCpOrderOptions options,
        CancellationToken ct)
    {
        // A null address skips the address check entirely.
        if (options.IpAddress is { } address)
        {
            var listed = await _api.ListSystemIpsAsync(context.Server, ct);
            if (!listed.TryGet(out var addresses))
            {
                return Refusal(nameof(CreateAccountAsync), context.Server, context.Service, listed.Code, HestiaCpRefusals.ForOther(listed.Code));
            }

            // Matching is left to the address entry, and the first matching entry is the one
            // judged for use.
            var usable = addresses.FirstOrDefault(candidate => candidate.Matches(address));
            if (usable is null)
            {
                return RefusedOption(context, HestiaCpOptionProblem.IpAddress, PanelRefusalReason.InvalidIpAddress);
            }

            // A listed address that cannot be used by this username is refused as IpInUse rather
            // than InvalidIpAddress.
            if (!usable.IsUsableBy(context.Username))
            {
                return RefusedOption(context, HestiaCpOptionProblem.IpAddress, PanelRefusalReason.IpInUse);
            }
        }

        // The shell check runs only after the address has passed, so at most one refusal is
        // logged.
        return options.Shell is { } shell
            ? await ShellRefusalAsync(nameof(CreateAccountAsync), context.Server, context.Service, shell, ct)
            : null;
    }

    /// <summary>Refuses a shell the panel does not list, so the account is not left with one the panel does not know.</summary>
    private async Task<PanelRefusalReason?> ShellRefusalAsync(
        string operation,
        PanelServerConnection server,
        PanelService service,
        string shell,
        CancellationToken ct)
    {
        // A failed shell listing refuses the operation, because the shell cannot be checked
        // without it.
        var listed = await _api.ListShellsAsync(server, ct);
        if (!listed.TryGet(out var shells))
        {
            return Refusal(operation, server, service, listed.Code, HestiaCpRefusals.ForOther(listed.Code));
        }

        // The match is ordinal and exact, so the path must be spelled exactly as the panel lists
        // it.
        if (shells.Contains(shell, StringComparer.Ordinal))
        {
            return null;
        }

        Logger.LogWarning(
            "Service {ServiceId} on server {ServerId} asks for a shell the panel does not list ({Problem})",
            service.ServiceId,
            server.ServerId,
            HestiaCpOptionProblem.Shell);
        return PanelRefusalReason.Rejected;
    }

    /// <summary>
    /// Logs which option the panel cannot use, then returns the given reason, so a caller can
    /// return it in one expression.
    /// </summary>
    private PanelRefusalReason RefusedOption(
        PanelCreateAccountContext context,
        HestiaCpOptionProblem problem,
        PanelRefusalReason reason)
    {
        Logger.LogWarning(
            "Create refused for service {ServiceId} on server {ServerId}: the panel cannot use an option ({Problem})",
            context.Service.ServiceId,
            context.Server.ServerId,
            problem);
        return reason;
    }

    /// <summary>
    /// Deletes a user this create has just made. Ok and NotExist both count as success, since
    /// either way no user is left behind.
    /// </summary>
    private async Task RollBackNewUserAsync(PanelCreateAccountContext context, CancellationToken ct)
    {
        var deleted = await _api.DeleteUserAsync(context.Server, context.Username, ct);
        if (deleted is HestiaCpReturnCode.Ok or HestiaCpReturnCode.NotExist)
        {
            return;
        }

        Logger.LogError(
            "Rolling back the user of service {ServiceId} on server {ServerId} answered {ReturnCode}",
            context.Service.ServiceId,
            context.Server.ServerId,
            deleted);
        // Throwing instead of refusing tells the caller that a user may still be on the panel,
        // with its domain or shell not set.
        throw new InvalidOperationException(
            "The account could not be rolled back after the create was refused, so its state is unknown.");
    }

    /// <summary>
    /// Queues a certificate only when the LetsEncrypt option is set. Only an exception of the
    /// protocol type is caught here, and any other exception still reaches the caller.
    /// </summary>
    private async Task ScheduleCertificateAsync(
        PanelCreateAccountContext context,
        HestiaCpOrderOptions options,
        CancellationToken ct)
    {
        if (!options.LetsEncrypt)
        {
            return;
        }

        // A certificate that is not queued is only logged: the account is left with a site either way.
        try
        {
            // The requested domain is used even by ExistingAccountAsync, which calls this only
            // after adding exactly that domain.
            var queued = await _api.ScheduleLetsEncryptAsync(context.Server, context.Username, context.DomainName, ct);
            if (queued != HestiaCpReturnCode.Ok)
            {
                Logger.LogWarning(
                    "The certificate of service {ServiceId} on server {ServerId} was not queued: {ReturnCode}",
                    context.Service.ServiceId,
                    context.Server.ServerId,
                    queued);
            }
        }
        catch (HestiaCpProtocolException exception)
        {
            // Logging and moving on keeps a queuing failure from turning a working account into a
            // failed create.
            Logger.LogWarning(
                exception,
                "The certificate of service {ServiceId} on server {ServerId} was not queued",
                context.Service.ServiceId,
                context.Server.ServerId);
        }
    }

    /// <summary>Refuses an input of the create that cannot be sent to the panel.</summary>
    private static PanelRefusalReason? InputRefusal(PanelCreateAccountContext context, string email)
    {
        // The checks run in a fixed order, and the first failure names the reason. For example, a
        // bad username and a bad password together give InvalidUsername.
        if (!HestiaCpArgument.IsSendable(context.Username))
        {
            return PanelRefusalReason.InvalidUsername;
        }

        if (!HestiaCpArgument.IsSendable(context.Password))
        {
            return PanelRefusalReason.InvalidPassword;
        }

        // The domain is checked by its own validator and not by IsSendable, and a failure here
        // gives InvalidDomain.
        if (!HestiaCpDomainName.IsValid(context.DomainName))
        {
            return PanelRefusalReason.InvalidDomain;
        }

        if (!HestiaCpArgument.IsSendable(context.Package.Name))
        {
            return PanelRefusalReason.InvalidPackage;
        }

        // An empty client name is allowed and skipped. A non-empty name or an e-mail that cannot
        // be sent gives the general Rejected reason.
        return !string.IsNullOrEmpty(context.Client.Name) && !HestiaCpArgument.IsSendable(context.Client.Name)
            || !HestiaCpArgument.IsSendable(email)
            ? PanelRefusalReason.Rejected
            : null;
    }

    /// <summary>
    /// Throws when the service has no reference at all. Otherwise it returns the reference, with
    /// true only when the reference can be sent to the panel.
    /// </summary>
    private static bool TryReference(PanelService service, [NotNullWhen(true)] out string? reference)
    {
        // A blank reference is an error in the calling service, not a missing account, so it
        // throws instead of returning false.
        if (string.IsNullOrWhiteSpace(service.ProvisioningRef))
        {
            throw new ArgumentException("The service has no account reference.", nameof(service));
        }

        reference = service.ProvisioningRef;
        // The reference is set even when the result is false, but callers use it only when the
        // result is true.
        return HestiaCpArgument.IsSendable(reference);
    }

    /// <summary>
    /// Only Forbidden counts as a rejected key. Every other code reports that the connection
    /// failed.
    /// </summary>
    private static PanelConnectionOutcome ConnectionOutcome(HestiaCpReturnCode code)
    {
        return code == HestiaCpReturnCode.Forbidden
            ? PanelConnectionOutcome.NotAuthenticated
            : PanelConnectionOutcome.ConnectionFailed;
    }

    /// <summary>
    /// Logs the operation and the panel's return code, then returns the mapped reason, so a caller
    /// can refuse in one expression.
    /// </summary>
    private PanelRefusalReason Refusal(
        string operation,
        PanelServerConnection server,
        PanelService service,
        HestiaCpReturnCode code,
        PanelRefusalReason reason)
    {
        Logger.LogWarning(
            "{Operation} for service {ServiceId} on server {ServerId} was refused with {ReturnCode}",
            operation,
            service.ServiceId,
            server.ServerId,
            code);
        return reason;
    }
}
