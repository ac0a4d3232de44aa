/*
 * Connects the hosting panel's provisioning contract to HestiaCP servers. Each operation checks
 * its inputs, calls the HestiaCP API client that the constructor builds, and turns the returned
 * codes into panel results such as Done, AlreadyDone, NotFound or Refused. Most account operations
 * get the HestiaCP user name from the service's provisioning reference through TryReference.
 * Refusals caused by a server code go through Refusal, which logs them and returns the reason that
 * HestiaCpRefusals picked. Creating an account adds the user and then its web domain, and deletes
 * the user again if the domain is refused. Reseller-level requests are refused on create and get
 * an empty page on list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.HestiaCp.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Application;

/// <summary>
/// Provisions hosting accounts on HestiaCP servers.
/// </summary>
public sealed class HestiaCpProvisioningPlugin : IProvisioningPanelLoginPlugin, IProvisioningPanelPackagesPlugin
{
    private readonly ILogger<HestiaCpProvisioningPlugin> _logger;
    /// <summary>
    /// Every server call in this class goes through this client, which the constructor creates from
    /// the injected transport.
    /// </summary>
    private readonly IHestiaCpApi _api;
    /// <summary>
    /// The same clock is also given to the API client. GetUsageAsync reads the current UTC time
    /// from it.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>Initialises a new instance.</summary>
    public HestiaCpProvisioningPlugin(IPanelTransport transport, ILogger<HestiaCpProvisioningPlugin> logger)
        : this(transport, logger, TimeProvider.System)
    {
    }

    /// <summary>
    /// The public constructor calls this overload with TimeProvider.System. Only this internal
    /// overload accepts a different clock.
    /// </summary>
    internal HestiaCpProvisioningPlugin(IPanelTransport transport, ILogger<HestiaCpProvisioningPlugin> logger, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(time);
        _logger = logger;
        // The client is built here, not injected, so the transport is the only server dependency a
        // caller supplies.
        _api = new HestiaCpApiClient(transport, time);
        _time = time;
    }

    /// <summary>
    /// The checks run in a fixed order before any server call: reseller level, then a blank e-mail,
    /// then InputRefusal. Bad input is therefore refused before anything is created. After that the
    /// user is added, and then its web domain.
    /// </summary>
    public async Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct)
    {
        var server = context.Server;

        if (context.Level == PanelAccountLevel.Reseller)
        {
            _logger.LogWarning(
                "Create refused for service {ServiceId} on server {ServerId}: HestiaCP has no reseller accounts",
                context.Service.ServiceId,
                server.ServerId);
            return PanelCreateResult.Refused(PanelRefusalReason.UnacceptableInput);
        }

        var email = context.Client.Email;
        if (string.IsNullOrWhiteSpace(email))
        {
            _logger.LogWarning(
                "Create refused for service {ServiceId} on server {ServerId}: the client has no e-mail address",
                context.Service.ServiceId,
                server.ServerId);
            return PanelCreateResult.Refused(PanelRefusalReason.UnacceptableInput);
        }

        // The property pattern matches only a non-null reason and unwraps it into refused.
        if (InputRefusal(context, email) is { } refused)
        {
            _logger.LogWarning(
                "Create refused for service {ServiceId} on server {ServerId}: an input is not acceptable ({Reason})",
                context.Service.ServiceId,
                server.ServerId,
                refused);
            return PanelCreateResult.Refused(refused);
        }

        // The login URL is worked out once because the Created path and the existing-account path
        // both return it.
        var loginUrl = HestiaCpAddress.LoginUrl(server);

        var added = await _api.AddUserAsync(
            server, context.Username, context.Password, email,
            context.Package.Name, context.Client.Name, ct);

        // A user name that is already present on the server is not refused. ExistingAccountAsync
        // completes it, so repeating the same create ends in AlreadyExists.
        if (added == HestiaCpReturnCode.Exists)
        {
            return await ExistingAccountAsync(context, loginUrl, ct);
        }

        if (added != HestiaCpReturnCode.Ok)
        {
            return PanelCreateResult.Refused(Refusal(
                nameof(CreateAccountAsync), server, context.Service, added, HestiaCpRefusals.ForNewUser(added)));
        }

        // Despite its name, dns holds the code returned when the web domain was added for the new
        // user.
        var dns = await _api.AddWebDomainAsync(server, context.Username, context.DomainName, ct);
        if (dns != HestiaCpReturnCode.Ok)
        {
            // This deletes the user added just above, so a refused domain does not leave a user
            // without a domain. NotExist also counts as rolled back.
            var rolledBack = await _api.DeleteUserAsync(server, context.Username, ct);
            // If any other code comes back, the method throws instead of refusing. A refusal would
            // suggest nothing was created, but the user may still exist.
            if (rolledBack != HestiaCpReturnCode.Ok && rolledBack != HestiaCpReturnCode.NotExist)
            {
                _logger.LogError(
                    "Rolling back the user of service {ServiceId} on server {ServerId} answered {ReturnCode}",
                    context.Service.ServiceId,
                    server.ServerId,
                    rolledBack);
                throw new InvalidOperationException(
                    "The account could not be rolled back after the domain was refused, so its state is unknown.");
            }

            return PanelCreateResult.Refused(Refusal(
                nameof(CreateAccountAsync), server, context.Service, dns, HestiaCpRefusals.ForDomain(dns)));
        }

        return PanelCreateResult.Created(context.Username, loginUrl);
    }

    /// <summary>
    /// A reference that cannot be sent is reported as NotFound without a server call. The Suspended
    /// code means the account was already suspended, so it maps to AlreadyDone.
    /// </summary>
    public async Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        var returned = await _api.SuspendUserAsync(context.Server, userName, ct);

        return returned switch
        {
            HestiaCpReturnCode.Ok => PanelActionResult.Done(),
            HestiaCpReturnCode.Suspended => PanelActionResult.AlreadyDone(),
            HestiaCpReturnCode.NotExist => PanelActionResult.NotFound(),
            _ => PanelActionResult.Refused(Refusal(
                nameof(SuspendAccountAsync), context.Server, context.Service, returned, HestiaCpRefusals.ForOther(returned))),
        };
    }

    /// <summary>
    /// This mirrors SuspendAccountAsync. Here the Unsuspended code means the account was already
    /// active, so it maps to AlreadyDone.
    /// </summary>
    public async Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        var returned = await _api.UnsuspendUserAsync(context.Server, userName, ct);

        return returned switch
        {
            HestiaCpReturnCode.Ok => PanelActionResult.Done(),
            HestiaCpReturnCode.Unsuspended => PanelActionResult.AlreadyDone(),
            HestiaCpReturnCode.NotExist => PanelActionResult.NotFound(),
            _ => PanelActionResult.Refused(Refusal(
                nameof(UnsuspendAccountAsync), context.Server, context.Service, returned, HestiaCpRefusals.ForOther(returned))),
        };
    }

    /// <summary>
    /// A reference that cannot be sent counts as already terminated. Because termination aims at
    /// absence, every path that ends with no user reports success.
    /// </summary>
    public async Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.AlreadyDone();
        }

        var returned = await _api.DeleteUserAsync(context.Server, userName, ct);

        if (returned == HestiaCpReturnCode.Ok)
        {
            return PanelActionResult.Done();
        }

        if (returned == HestiaCpReturnCode.NotExist)
        {
            return PanelActionResult.AlreadyDone();
        }

        // When the delete answers with an unexpected code, the user is looked up again. If the
        // lookup answers NotExist, the account is gone and the result is AlreadyDone.
        var stillExists = await _api.GetUserAsync(context.Server, userName, ct);
        if (stillExists.Code == HestiaCpReturnCode.NotExist)
        {
            return PanelActionResult.AlreadyDone();
        }

        // The refusal reports the delete's code, not the lookup's code.
        return PanelActionResult.Refused(Refusal(
            nameof(TerminateAccountAsync), context.Server, context.Service, returned, HestiaCpRefusals.ForOther(returned)));
    }

    /// <summary>
    /// The current package is read first, and a matching name returns AlreadyDone without listing
    /// packages. Otherwise the requested name must appear in the server's package list before the
    /// change is sent.
    /// </summary>
    public async Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        var package = context.Package.Name;
        if (!HestiaCpArgument.IsSendable(package))
        {
            return PanelActionResult.Refused(PanelRefusalReason.UnresolvablePackage);
        }

        var account = await _api.GetUserAsync(context.Server, userName, ct);
        if (!account.TryGet(out var user))
        {
            return account.Code == HestiaCpReturnCode.NotExist
                ? PanelActionResult.NotFound()
                : PanelActionResult.Refused(Refusal(
                    nameof(ChangePackageAsync), context.Server, context.Service, account.Code,
                    HestiaCpRefusals.ForOther(account.Code)));
        }

        // The comparison is ordinal, so "basic" and "Basic" are different packages. A user on
        // "basic" asking for "Basic" therefore goes on to the package-list check.
        if (string.Equals(user.Package, package, StringComparison.Ordinal))
        {
            return PanelActionResult.AlreadyDone();
        }

        var packages = await _api.ListPackagesAsync(context.Server, ct);
        if (!packages.TryGet(out var offered))
        {
            return PanelActionResult.Refused(Refusal(
                nameof(ChangePackageAsync), context.Server, context.Service, packages.Code,
                HestiaCpRefusals.ForOther(packages.Code)));
        }

        // An unknown package is refused here as UnresolvablePackage, before ChangePackageAsync
        // runs. The server never sees a package that is not in its list.
        if (!offered.Any(candidate => string.Equals(candidate.Name, package, StringComparison.Ordinal)))
        {
            return PanelActionResult.Refused(PanelRefusalReason.UnresolvablePackage);
        }

        var changed = await _api.ChangePackageAsync(context.Server, userName, package, ct);

        return changed == HestiaCpReturnCode.Ok
            ? PanelActionResult.Done()
            : PanelActionResult.Refused(Refusal(
                nameof(ChangePackageAsync), context.Server, context.Service, changed, HestiaCpRefusals.ForPackage(changed)));
    }

    public async Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelActionResult.NotFound();
        }

        // The new password is checked before sending. A password that cannot be sent is refused as
        // InvalidPassword and never reaches the server.
        if (!HestiaCpArgument.IsSendable(context.NewPassword))
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidPassword);
        }

        var returned = await _api.ChangePasswordAsync(context.Server, userName, context.NewPassword, ct);

        return returned switch
        {
            HestiaCpReturnCode.Ok => PanelActionResult.Done(),
            HestiaCpReturnCode.NotExist => PanelActionResult.NotFound(),
            _ => PanelActionResult.Refused(Refusal(
                nameof(ChangePasswordAsync), context.Server, context.Service, returned, HestiaCpRefusals.ForPassword(returned))),
        };
    }

    /// <summary>
    /// Single sign-on links are not offered. This returns a completed task without contacting the
    /// server.
    /// </summary>
    public Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct)
    {
        return Task.FromResult(PanelSsoResult.NotSupported());
    }

    /// <summary>
    /// Usage is mapped from the user record together with the current time from the injected clock.
    /// A NotExist lookup maps to NotFound, and any other failure maps to a refusal.
    /// </summary>
    public async Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return PanelUsageResult.NotFound();
        }

        var account = await _api.GetUserAsync(context.Server, userName, ct);
        if (account.TryGet(out var user))
        {
            return PanelUsageResult.Read(HestiaCpAccountMapper.ToUsage(user, _time.GetUtcNow()));
        }

        return account.Code == HestiaCpReturnCode.NotExist
            ? PanelUsageResult.NotFound()
            : PanelUsageResult.Refused(Refusal(
                nameof(GetUsageAsync), context.Server, context.Service, account.Code, HestiaCpRefusals.ForOther(account.Code)));
    }

    /// <summary>
    /// A blank access hash fails as TokenMissing before any network call. After that, listing users
    /// proves access, and reading the version comes second.
    /// </summary>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        PanelTestConnectionContext context,
        CancellationToken ct)
    {
        var server = context.Server;
        if (string.IsNullOrWhiteSpace(server.AccessHash))
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.TokenMissing);
        }

        try
        {
            var users = await _api.ListUsersAsync(server, ct);
            if (!users.TryGet(out var accounts))
            {
                _logger.LogWarning(
                    "Connection test of server {ServerId} answered {ReturnCode}", server.ServerId, users.Code);
                // ConnectionOutcome maps the code. Only Forbidden becomes TokenRejected, and every
                // other code becomes Unreachable.
                return PanelConnectionTestResult.Failed(ConnectionOutcome(users.Code));
            }

            var version = await _api.GetVersionAsync(server, ct);
            if (!version.TryGet(out var hestia))
            {
                _logger.LogWarning(
                    "Connection test of server {ServerId} answered {ReturnCode} reading the version",
                    server.ServerId,
                    version.Code);
                return PanelConnectionTestResult.Failed(ConnectionOutcome(version.Code));
            }

            // An empty version string is reported as null. The account count leaves out
            // administrator users.
            return PanelConnectionTestResult.Connected(
                string.IsNullOrEmpty(hestia) ? null : hestia,
                accounts.Count(user => !user.IsAdministrator));
        }
        catch (HestiaCpAccessRejectedException rejected)
        {
            // A rejected access attempt thrown by the client is reported as TokenRejected, not as
            // Unreachable.
            _logger.LogWarning("Connection test of server {ServerId} was refused: {Reason}", server.ServerId, rejected.Message);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.TokenRejected);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter on this catch lets any exception escape once cancellation has been
            // requested. Other failures, such as transport errors, are reported as Unreachable.
            _logger.LogWarning(
                ex, "Connection test of server {ServerId} could not reach the panel", server.ServerId);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable);
        }
    }

    /// <summary>
    /// Reseller-level requests get an empty page. Otherwise all non-administrator users are
    /// returned in a single page, sorted by name with ordinal ordering.
    /// </summary>
    public async Task<PanelAccountListResult> ListAccountsAsync(
        PanelListAccountsContext context,
        CancellationToken ct)
    {
        if (context.Level == PanelAccountLevel.Reseller)
        {
            return PanelAccountListResult.Page(Array.Empty<PanelAccount>(), null);
        }

        var users = await _api.ListUsersAsync(context.Server, ct);
        if (!users.TryGet(out var accounts))
        {
            _logger.LogWarning(
                "Listing accounts of server {ServerId} answered {ReturnCode}", context.Server.ServerId, users.Code);
            return PanelAccountListResult.Refused(HestiaCpRefusals.ForOther(users.Code));
        }

        var loginUrl = HestiaCpAddress.LoginUrl(context.Server);
        // Every account gets the same server login URL, which is computed once before the loop.
        var mapped = accounts
            .Where(user => !user.IsAdministrator)
            .OrderBy(user => user.Name, StringComparer.Ordinal)
            .Select(user => HestiaCpAccountMapper.ToAccount(user, loginUrl))
            .ToList();

        return PanelAccountListResult.Page(mapped, null);
    }

    public async Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        if (!TryReference(context.Service, out var userName))
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();
        }

        // The user's web domains are listed, and the first one becomes the login domain. If the
        // user has no web domain, the domain is null.
        var domains = await _api.ListWebDomainsAsync(context.Server, userName, ct);
        if (!domains.TryGet(out var webDomains))
        {
            // NotExist here means the user is missing on the server, so it maps to NotFound. Any
            // other code maps to a refusal.
            return domains.Code == HestiaCpReturnCode.NotExist
                ? ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound()
                : ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(Refusal(
                    nameof(GetLoginDetailsAsync), context.Server, context.Service, domains.Code,
                    HestiaCpRefusals.ForOther(domains.Code)));
        }

        var server = context.Server;
        var details = new PanelLoginDetails(
            userName,
            null,
            webDomains.FirstOrDefault(),
            server.IpAddress,
            HestiaCpAddress.LoginUrl(server));

        return ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(details);
    }

    /// <summary>
    /// All server packages are returned, sorted by name with ordinal ordering. Only a failed
    /// listing is logged and refused.
    /// </summary>
    public async Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(
        PanelListPackagesContext context,
        CancellationToken ct)
    {
        var packages = await _api.ListPackagesAsync(context.Server, ct);
        if (!packages.TryGet(out var offered))
        {
            _logger.LogWarning(
                "Listing packages of server {ServerId} answered {ReturnCode}", context.Server.ServerId, packages.Code);
            return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(
                HestiaCpRefusals.ForOther(packages.Code));
        }

        var visible = offered
            .OrderBy(package => package.Name, StringComparer.Ordinal)
            .Select(HestiaCpAccountMapper.ToPackageDetails)
            .ToList();

        return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Done(visible);
    }

    /// <summary>
    /// This completes a create whose user name already exists. If the user has any web domain, the
    /// first one is reported, even if it differs from the requested domain. If it has none, the
    /// requested domain is added.
    /// </summary>
    private async Task<PanelCreateResult> ExistingAccountAsync(
        PanelCreateAccountContext context,
        string loginUrl,
        CancellationToken ct)
    {
        var domains = await _api.ListWebDomainsAsync(context.Server, context.Username, ct);
        if (!domains.TryGet(out var webDomains))
        {
            return PanelCreateResult.Refused(Refusal(
                nameof(CreateAccountAsync), context.Server, context.Service, domains.Code,
                HestiaCpRefusals.ForOther(domains.Code)));
        }

        var existing = webDomains.FirstOrDefault();
        if (existing is null)
        {
            var added = await _api.AddWebDomainAsync(context.Server, context.Username, context.DomainName, ct);
            if (added != HestiaCpReturnCode.Ok)
            {
                return PanelCreateResult.Refused(Refusal(
                    nameof(CreateAccountAsync), context.Server, context.Service, added,
                    HestiaCpRefusals.ForDomain(added)));
            }

            // The requested domain is reported only after it has actually been added.
            existing = context.DomainName;
        }

        return PanelCreateResult.AlreadyExists(context.Username, existing, loginUrl);
    }

    /// <summary>
    /// Checks run in order and the first failure decides the reason. For example, an unsendable
    /// user name and an unsendable password together give InvalidUsername. A null return means
    /// every input passed.
    /// </summary>
    private static PanelRefusalReason? InputRefusal(PanelCreateAccountContext context, string email)
    {
        if (!HestiaCpArgument.IsSendable(context.Username))
        {
            return PanelRefusalReason.InvalidUsername;
        }

        if (!HestiaCpArgument.IsSendable(context.Password))
        {
            return PanelRefusalReason.InvalidPassword;
        }

        if (!HestiaCpDomainName.IsValid(context.DomainName))
        {
            return PanelRefusalReason.InvalidDomainName;
        }

        if (!HestiaCpArgument.IsSendable(context.Package.Name))
        {
            return PanelRefusalReason.UnresolvablePackage;
        }

        // The client name may be null or empty, but if present it must be sendable. The e-mail
        // must always be sendable. Any failure here becomes UnacceptableInput.
        if ((string.IsNullOrEmpty(context.Client.Name) || HestiaCpArgument.IsSendable(context.Client.Name))
            && HestiaCpArgument.IsSendable(email))
        {
            return null;
        }

        return PanelRefusalReason.UnacceptableInput;
    }

    /// <summary>
    /// A blank provisioning reference is treated as a caller error and throws. False is returned
    /// only for a reference that cannot be sent. In that case the out value still holds that
    /// reference, but callers ignore it.
    /// </summary>
    private static bool TryReference(PanelService service, [NotNullWhen(true)] out string? reference)
    {
        if (string.IsNullOrWhiteSpace(service.ProvisioningRef))
        {
            throw new ArgumentException("The service has no account reference.", nameof(service));
        }

        reference = service.ProvisioningRef;
        return HestiaCpArgument.IsSendable(reference);
    }

    private static PanelConnectionOutcome ConnectionOutcome(HestiaCpReturnCode code)
    {
        return code == HestiaCpReturnCode.Forbidden
            ? PanelConnectionOutcome.TokenRejected
            : PanelConnectionOutcome.Unreachable;
    }

    /// <summary>
    /// This logs a warning with the operation, service, server and return code, then returns the
    /// given reason unchanged. That lets each call site log and pick its reason in one expression.
    /// </summary>
    private PanelRefusalReason Refusal(
        string operation,
        PanelServerConnection server,
        PanelService service,
        HestiaCpReturnCode code,
        PanelRefusalReason reason)
    {
        _logger.LogWarning(
            "{Operation} for service {ServiceId} on server {ServerId} was refused with {ReturnCode}",
            operation,
            service.ServiceId,
            server.ServerId,
            code);
        return reason;
    }
}
