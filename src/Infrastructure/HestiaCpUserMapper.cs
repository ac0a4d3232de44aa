/*
 * Turns a raw user record and its name into a HestiaCpUser. A blank PACKAGE or SHELL becomes null,
 * and SUSPENDED and ROLE become flags. Disk and bandwidth values go through
 * HestiaCpQuantity.BytesFromMegabytes, and the domain, mail and database counts go through
 * CountFrom.
 */
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure;

internal static class HestiaCpUserMapper
{
    /// <summary>
    /// Only yes, in any letter case, marks a user suspended; no, blank or null give false.
    /// </summary>
    private const string SuspendedValue = "yes";
    /// <summary>
    /// Any role other than admin, compared ignoring case, leaves the administrator flag false.
    /// </summary>
    private const string AdministratorRole = "admin";

    /// <summary>
    /// The arguments are positional, so each used/quota pair must stay in this order to match the
    /// constructor.
    /// </summary>
    public static HestiaCpUser ToUser(string name, HestiaCpUserWire wire) => new(
        name,
        string.IsNullOrWhiteSpace(wire.Package) ? null : wire.Package,
        string.Equals(wire.Suspended, SuspendedValue, StringComparison.OrdinalIgnoreCase),
        string.Equals(wire.Role, AdministratorRole, StringComparison.OrdinalIgnoreCase),
        HestiaCpQuantity.BytesFromMegabytes(wire.DiskUsed),
        HestiaCpQuantity.BytesFromMegabytes(wire.DiskQuota),
        HestiaCpQuantity.BytesFromMegabytes(wire.BandwidthUsed),
        HestiaCpQuantity.BytesFromMegabytes(wire.BandwidthQuota),
        HestiaCpQuantity.CountFrom(wire.WebDomainsUsed),
        HestiaCpQuantity.CountFrom(wire.WebDomainsQuota),
        HestiaCpQuantity.CountFrom(wire.MailAccountsUsed),
        HestiaCpQuantity.CountFrom(wire.MailAccountsQuota),
        HestiaCpQuantity.CountFrom(wire.DatabasesUsed),
        HestiaCpQuantity.CountFrom(wire.DatabasesQuota),
        string.IsNullOrWhiteSpace(wire.Shell) ? null : wire.Shell);
}
