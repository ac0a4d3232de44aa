/*
 * Checks only the shape of an access key: a sendable string made of a 20-character id and a
 * 40-character secret, joined by one colon.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

public static class HestiaCpAccessKey
{
    public const int IdLength = 20;
    public const int SecretLength = 40;

    private const char Separator = ':';

    public static bool IsValid([NotNullWhen(true)] string? value)
    {
        if (!HestiaCpArgument.IsSendable(value))
        {
            return false;
        }

        var parts = value.Split(Separator);
        // Split gives exactly two parts only when there is a single colon. A 61-character value
        // with 20 characters, a colon and 40 characters passes, but a second colon adds a third
        // part and fails.
        return parts.Length == 2 && parts[0].Length == IdLength && parts[1].Length == SecretLength;
    }
}
