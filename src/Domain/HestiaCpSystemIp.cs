using System;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// An address Hestia will actually serve.
/// </summary>
/// <param name="Address">
/// What Hestia stores as the address.
/// </param>
/// <param name="Owner">
/// The user the address belongs to, or <c>null</c> when Hestia names none.
/// </param>
/// <param name="IsDedicated">
/// Whether it is dedicated to its owner rather than shared.
/// </param>
/// <param name="NatAddress">
/// The public address a NAT pair serves on, or <c>null</c> for a direct
/// address.
/// </param>
public sealed record HestiaCpSystemIp(
    string Address,
    string? Owner,
    bool IsDedicated,
    string? NatAddress)
{
    /// <summary>
    /// Whether <paramref name="value"/> is this address, written either as
    /// Hestia stores it or as the public half of a NAT pair.
    /// </summary>
    public bool Matches(string value) =>
        string.Equals(Address, value, StringComparison.Ordinal)
        || (NatAddress != null && string.Equals(NatAddress, value, StringComparison.Ordinal));

    /// <summary>
    /// Whether <paramref name="userName"/> may host on this address: a shared
    /// address is usable by anyone, a dedicated one only by its owner.
    /// </summary>
    public bool IsUsableBy(string userName) =>
        !IsDedicated || string.Equals(Owner, userName, StringComparison.Ordinal);
}
