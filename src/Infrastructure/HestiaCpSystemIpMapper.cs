/*
 * Turns a raw IP record and its address into a HestiaCpSystemIp. A blank OWNER or NAT becomes
 * null, and STATUS becomes a dedicated flag.
 */
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure;

internal static class HestiaCpSystemIpMapper
{
    /// <summary>
    /// Compared ignoring case, so DEDICATED also matches; any other status, or null, gives false.
    /// </summary>
    private const string DedicatedStatus = "dedicated";

    public static HestiaCpSystemIp ToSystemIp(string address, HestiaCpSystemIpWire wire) => new(
        address,
        string.IsNullOrWhiteSpace(wire.Owner) ? null : wire.Owner,
        string.Equals(wire.Status, DedicatedStatus, StringComparison.OrdinalIgnoreCase),
        string.IsNullOrWhiteSpace(wire.Nat) ? null : wire.Nat);
}
