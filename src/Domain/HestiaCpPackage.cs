namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// The package account a product names.
/// </summary>
/// <param name="Name">Existing Hestia package name.</param>
/// <param name="DiskLimitBytes">
/// Disk quota in bytes; <c>null</c> is unlimited.
/// </param>
/// <param name="BandwidthLimitBytes">
/// Bandwidth limit in bytes; <c>null</c> is unlimited.
/// </param>
/// <param name="DomainsLimit">
/// Maximum domain objects.
/// </param>
public sealed record HestiaCpPackage(
    string Name,
    long? DiskLimitBytes,
    long? BandwidthLimitBytes,
    int? DomainsLimit,
    int? MailboxesLimit,
    int? DatabasesLimit)
{
}
