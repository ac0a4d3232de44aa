/*
 * Raw JSON shape of one HestiaCP user record, with every value kept as the string sent.
 * HestiaCpUserMapper.ToUser turns it into a HestiaCpUser, pairs each U_ usage field with its quota
 * field, and turns SUSPENDED and ROLE into flags.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;

/// <summary>
/// A key missing from the JSON leaves its property null despite the non-nullable declaration. The
/// mapper's IsNullOrWhiteSpace and string.Equals checks treat such a null as blank or false.
/// </summary>
internal sealed record HestiaCpUserWire
{
    [JsonPropertyName("PACKAGE")]
    public string Package { get; init; } = null!;

    [JsonPropertyName("SUSPENDED")]
    public string Suspended { get; init; } = null!;

    [JsonPropertyName("ROLE")]
    public string Role { get; init; } = null!;

    [JsonPropertyName("U_DISK")]
    public string DiskUsed { get; init; } = null!;

    [JsonPropertyName("DISK_QUOTA")]
    public string DiskQuota { get; init; } = null!;

    [JsonPropertyName("U_BANDWIDTH")]
    public string BandwidthUsed { get; init; } = null!;

    [JsonPropertyName("BANDWIDTH")]
    public string BandwidthQuota { get; init; } = null!;

    [JsonPropertyName("U_WEB_DOMAINS")]
    public string WebDomainsUsed { get; init; } = null!;

    [JsonPropertyName("WEB_DOMAINS")]
    public string WebDomainsQuota { get; init; } = null!;

    [JsonPropertyName("U_MAIL_ACCOUNTS")]
    public string MailAccountsUsed { get; init; } = null!;

    [JsonPropertyName("MAIL_ACCOUNTS")]
    public string MailAccountsQuota { get; init; } = null!;

    [JsonPropertyName("U_DATABASES")]
    public string DatabasesUsed { get; init; } = null!;

    [JsonPropertyName("DATABASES")]
    public string DatabasesQuota { get; init; } = null!;

    [JsonPropertyName("SHELL")]
    public string Shell { get; init; } = null!;
}
