using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// What an order asks of the hosting account on top of the product's own
/// constraints.
/// </summary>
/// <param name="IpAddress">
/// The IPv4 address to host the account on, or <c>null</c> when the order
/// does not name one.
/// </param>
/// <param name="Shell">
/// The operating-system shell for the account, or <c>null</c> when the order
/// does not name one.
/// </param>
/// <param name="LetsEncrypt">
/// Whether a Let&#8217;s Encrypt certificate is requested. <c>true</c> by
/// default.
/// </param>
public sealed record HestiaCpOrderOptions(string? IpAddress, string? Shell, bool LetsEncrypt)
{
    public const string IpAddressKey = "ipAddress";
    public const string ShellKey = "shell";
    public const string LetsEncryptKey = "letsEncrypt";

    // A one-to-thirty-two character name, first character a lowercase letter.
    private const int MaxShellLength = 32;

    public static HestiaCpOrderOptions Default { get; } = new HestiaCpOrderOptions(null, null, true);

    public static HestiaCpOptionProblem Read(
        IReadOnlyDictionary<string, string> values,
        out HestiaCpOrderOptions options)
    {
        // Options start as Default, so every failure return hands the caller Default rather than a
        // partly read result.
        options = Default;
        // A null dictionary means the order gives no options, not that an option is wrong.
        if (values == null)
        {
            return HestiaCpOptionProblem.None;
        }

        string? ipAddress = null;
        if (values.TryGetValue(IpAddressKey, out var rawIpAddress))
        {
            ipAddress = rawIpAddress.Trim();
            if (!IsIpv4(ipAddress))
            {
                // The checks run in key order, so only the first offending key is reported.
                return HestiaCpOptionProblem.IpAddress;
            }
        }

        string? shell = null;
        if (values.TryGetValue(ShellKey, out var rawShell))
        {
            // A key that is present but blank is refused rather than treated as absent. After
            // trimming it fails the length check.
            shell = rawShell.Trim();
            if (!IsShellName(shell))
            {
                return HestiaCpOptionProblem.Shell;
            }
        }

        // An absent key keeps the default of requesting a certificate.
        var letsEncrypt = true;
        if (values.TryGetValue(LetsEncryptKey, out var rawLetsEncrypt))
        {
            // The match ignores case and surrounding whitespace, so " YES " is accepted.
            switch (rawLetsEncrypt.Trim().ToLowerInvariant())
            {
                case "yes" or "true":
                    letsEncrypt = true;
                    break;
                case "no" or "false":
                    letsEncrypt = false;
                    break;
                default:
                    return HestiaCpOptionProblem.LetsEncrypt;
            }
        }

        options = new HestiaCpOrderOptions(ipAddress, shell, letsEncrypt);
        return HestiaCpOptionProblem.None;
    }

    private static bool IsIpv4(string value) =>
        IPAddress.TryParse(value, out var address)
        && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        // `IPAddress.TryParse` also accepts leading zeroes, which several
        // systems read as octal.
        && string.Equals(address.ToString(), value, StringComparison.Ordinal);

    /// <summary>
    /// No slash is allowed, so a path such as "/bin/bash" is refused and only a bare name passes.
    /// </summary>
    private static bool IsShellName(string value) =>
        value.Length is >= 1 and <= MaxShellLength
        && char.IsAsciiLetterLower(value[0])
        && value.All(character =>
            char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '-' || character == '_');
}
