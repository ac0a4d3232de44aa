/*
 * Raw JSON shape of one HestiaCP package, with each limit kept as the string sent.
 * HestiaCpPackageMapper turns it into a HestiaCpPackage.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;

/// <summary>
/// Has no name property; ToPackage receives the package name as a separate argument.
/// </summary>
internal sealed record HestiaCpPackageWire
{
    [JsonPropertyName("DISK_QUOTA")]
    public string DiskQuota { get; init; } = null!;

    [JsonPropertyName("BANDWIDTH")]
    public string BandwidthQuota { get; init; } = null!;

    [JsonPropertyName("WEB_DOMAINS")]
    public string WebDomains { get; init; } = null!;

    [JsonPropertyName("MAIL_ACCOUNTS")]
    public string MailAccounts { get; init; } = null!;

    [JsonPropertyName("DATABASES")]
    public string Databases { get; init; } = null!;
}
