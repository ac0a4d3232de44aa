/*
 * Builds a HestiaCpPackage from a name and its raw record. DISK_QUOTA and BANDWIDTH go through
 * HestiaCpQuantity.BytesFromMegabytes, and the three count limits go through CountFrom.
 */
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure;

internal static class HestiaCpPackageMapper
{
    /// <summary>
    /// The arguments are positional, so their order must stay name, disk, bandwidth, web domains,
    /// mail accounts, databases.
    /// </summary>
    public static HestiaCpPackage ToPackage(string name, HestiaCpPackageWire wire) => new(
        name,
        HestiaCpQuantity.BytesFromMegabytes(wire.DiskQuota),
        HestiaCpQuantity.BytesFromMegabytes(wire.BandwidthQuota),
        HestiaCpQuantity.CountFrom(wire.WebDomains),
        HestiaCpQuantity.CountFrom(wire.MailAccounts),
        HestiaCpQuantity.CountFrom(wire.Databases));
}
