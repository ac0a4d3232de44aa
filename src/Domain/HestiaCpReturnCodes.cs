/*
 * Turns a Hestia reply body into a return code and sorts codes into groups. TryParse yields null
 * for anything but an unsigned integer, and maps every integer it does read to an enum member.
 */
using System;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// Recognises Hestia's integers.
/// </summary>
public static class HestiaCpReturnCodes
{
    /// <summary>
    /// A value the panel does not deliberately know maps to
    /// <see cref="HestiaCpReturnCode.UpstreamFailure"/>; the raw integer is
    /// returned alongside it.
    /// </summary>
    public static (HestiaCpReturnCode Code, int Raw)? TryParse(string? body)
    {
        // The body is trimmed, but NumberStyles.None still refuses signs and inner text, so " 4\n"
        // parses as 4 while "-4" or "4 x" gives null.
        if (!int.TryParse(body?.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var raw))
        {
            return null;
        }

        // A code at 1000 or above becomes UpstreamFailure even if the enum defines that value.
        var code = raw < 1000 && Enum.IsDefined(typeof(HestiaCpReturnCode), raw)
            ? (HestiaCpReturnCode)raw
            : HestiaCpReturnCode.UpstreamFailure;
        return (code, raw);
    }

    /// <summary>
    /// Only these eleven codes count; UpstreamFailure and any other member return false.
    /// </summary>
    public static bool IsOutcome(HestiaCpReturnCode code) => code switch
    {
        HestiaCpReturnCode.Ok
            or HestiaCpReturnCode.InvalidArguments
            or HestiaCpReturnCode.InvalidObject
            or HestiaCpReturnCode.NotExist
            or HestiaCpReturnCode.Exists
            or HestiaCpReturnCode.Suspended
            or HestiaCpReturnCode.Unsuspended
            or HestiaCpReturnCode.LimitReached
            or HestiaCpReturnCode.Password
            or HestiaCpReturnCode.Forbidden
            or HestiaCpReturnCode.DiskFull => true,
        _ => false,
    };

    /// <summary>
    /// Only ApiDisabled is treated as rejected access.
    /// </summary>
    public static bool IsAccessRejected(HestiaCpReturnCode code) => code == HestiaCpReturnCode.ApiDisabled;
}
