using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Application;

/// <summary>
/// Projects a decoded HestiaCP account and its plan onto the SDK's product-level
/// panel models (ADR-0124) — the one place that mapping is decided, so the status
/// lifecycle use cases and the plan use cases read the created account through
/// identical rules.
/// </summary>
internal static class HestiaCpAccountMapper
{
    /// <summary>
    /// Projects a account profile onto the active panel's identity model.
    /// </summary>
    /// <param name="user">The decoded account profile.</param>
    /// <param name="controlPanelUrl">The account's own login surface.</param>
    /// <returns>The active panel's identity model.</returns>
    public static PanelAccount ToAccount(HestiaCpUser user, string controlPanelUrl)
    {
        // Suspension is the only state read here, so every account that is not suspended reports
        // as Active. A HestiaCP status with no counterpart in PanelAccountStatus never
        // reaches this mapping, because the record carries only the flag.
        var status = user.IsSuspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active;
        // HestiaCpUser holds no email, so the identity always goes out without one. The plan name
        // passes through unchecked, and an empty package string stays empty rather than becoming
        // null.
        return new PanelAccount(user.Name, EmailAddress: null, status, user.Package, controlPanelUrl);
    }

    /// <summary>
    /// Projects a account profile's consumption onto the active panel's resource-usage model.
    /// </summary>
    /// <param name="user">The decoded account profile.</param>
    /// <param name="readAt">The moment the values were read, as UTC.</param>
    /// <returns>The active panel's resource-usage model.</returns>
    public static PanelUsage ToUsage(HestiaCpUser user, DateTimeOffset readAt) => new(
                user.DiskUsedBytes,
                user.DiskLimitBytes,
                user.BandwidthUsedBytes,
                user.BandwidthLimitBytes,
                readAt)
        {
            DomainsUsed = user.DomainsUsed,
            DomainsLimit = user.DomainsLimit,
            MailboxesUsed = user.MailboxesUsed,
            MailboxesLimit = user.MailboxesLimit,
            DatabasesUsed = user.DatabasesUsed,
            DatabasesLimit = user.DatabasesLimit,
        };

    /// <summary>
    /// Projects a decoded plan onto the active panel's product-level plan specification. HestiaCP does not
    /// set a minimum disk, so that column comes back null.
    /// </summary>
    /// <param name="package">The decoded plan.</param>
    /// <returns>The active panel's plan specification.</returns>
    public static PanelPackageDetails ToPackageDetails(HestiaCpPackage package) => new(
            package.Name,
            package.DiskLimitBytes,
            package.BandwidthLimitBytes,
            MinimumDiskBytes: null,
            package.MailboxesLimit,
            package.DatabasesLimit,
            package.DomainsLimit);
}
