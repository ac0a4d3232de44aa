/*
 * Reads only the VERSION string from the system configuration JSON; other keys have no property
 * here.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;

internal sealed record HestiaCpSysConfigWire
{
    [JsonPropertyName("VERSION")]
    public string Version { get; init; } = null!;
}
