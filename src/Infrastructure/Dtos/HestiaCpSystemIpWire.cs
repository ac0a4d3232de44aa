/*
 * Raw JSON fields for one system IP. The address is not among them and reaches
 * HestiaCpSystemIpMapper as a separate argument.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;

internal sealed record HestiaCpSystemIpWire
{
    [JsonPropertyName("OWNER")]
    public string Owner { get; init; } = null!;

    [JsonPropertyName("STATUS")]
    public string Status { get; init; } = null!;

    [JsonPropertyName("NAT")]
    public string Nat { get; init; } = null!;
}
