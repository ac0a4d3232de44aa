/*
 * Accepts only non-empty strings with no control characters, such as tab or newline.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

public static class HestiaCpArgument
{
    public static bool IsSendable([NotNullWhen(true)] string? value) =>
        !string.IsNullOrEmpty(value) && !value.Any(char.IsControl);
}
