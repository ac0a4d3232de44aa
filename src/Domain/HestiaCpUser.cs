namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// The identity, plan, usage, and lifecycle state of one HestiaCP hosting account.
/// </summary>
/// <remarks>
/// Every numeric slot is nullable: <c>null</c> means "no present value", either an
/// unreported figure or no ceiling.
/// </remarks>
/// <param name="Name">The account login.</param>
/// <param name="Package">The assigned plan by name; <c>null</c> when the row names none.</param>
/// <param name="IsSuspended">Whether the account is suspended.</param>
/// <param name="IsAdministrator">Whether this is the platform's own administrator account.</param>
/// <param name="DiskUsedBytes">Disk consumed, in bytes; <c>null</c> when the row does not report it.</param>
/// <param name="DiskLimitBytes">Disk ceiling, in bytes; <c>null</c> for no ceiling.</param>
/// <param name="BandwidthUsedBytes">Bandwidth consumed in the current period.</param>
/// <param name="BandwidthLimitBytes">Bandwidth ceiling; <c>null</c> for no ceiling.</param>
/// <param name="DomainsUsed">Web domains in use.</param>
/// <param name="DomainsLimit">Web-domain ceiling; <c>null</c> for no ceiling.</param>
/// <param name="MailboxesUsed">Mailboxes in use.</param>
/// <param name="MailboxesLimit">Mailbox ceiling; <c>null</c> for no ceiling.</param>
/// <param name="DatabasesUsed">Databases in use.</param>
/// <param name="DatabasesLimit">Database ceiling; <c>null</c> for no ceiling.</param>
/// <param name="Shell">The login shell; <c>null</c> for an account without a shell.</param>
public sealed record HestiaCpUser(
    string Name,
    string? Package,
    bool IsSuspended,
    bool IsAdministrator,
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes,
    int? DomainsUsed,
    int? DomainsLimit,
    int? MailboxesUsed,
    int? MailboxesLimit,
    int? DatabasesUsed,
    int? DatabasesLimit,
    string? Shell = null);
