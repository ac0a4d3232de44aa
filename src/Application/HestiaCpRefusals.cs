/*
 * Turns a panel return code into the host's refusal reason, choosing by the kind of command that
 * failed, because the same code means different things: NotExist after adding a user names a bad
 * package, while after a domain command it is a plain Rejected. Any code not listed for a kind
 * maps to Rejected.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Application;

/// <summary>Which refusal a panel code stands for, per kind of command; every other code is Rejected.</summary>
internal static class HestiaCpRefusals
{
    /// <summary>Adding a user: NotExist names an unknown package.</summary>
    public static PanelRefusalReason ForNewUser(HestiaCpReturnCode code) => code switch
    {
        HestiaCpReturnCode.NotExist => PanelRefusalReason.InvalidPackage,
        HestiaCpReturnCode.Password => PanelRefusalReason.InvalidPassword,
        _ => PanelRefusalReason.Rejected,
    };

    /// <summary>
    /// Both a taken domain (Exists) and InvalidObject are blamed on the domain name.
    /// </summary>
    public static PanelRefusalReason ForDomain(HestiaCpReturnCode code) =>
        code is HestiaCpReturnCode.Exists or HestiaCpReturnCode.InvalidObject ? PanelRefusalReason.InvalidDomain : PanelRefusalReason.Rejected;

    public static PanelRefusalReason ForPackage(HestiaCpReturnCode code) =>
        code is HestiaCpReturnCode.NotExist or HestiaCpReturnCode.InvalidObject ? PanelRefusalReason.InvalidPackage : PanelRefusalReason.Rejected;

    public static PanelRefusalReason ForPassword(HestiaCpReturnCode code) =>
        code is HestiaCpReturnCode.InvalidObject or HestiaCpReturnCode.Password ? PanelRefusalReason.InvalidPassword : PanelRefusalReason.Rejected;

    /// <summary>
    /// Every code, known or not, gives Rejected.
    /// </summary>
    public static PanelRefusalReason ForOther(HestiaCpReturnCode code) => PanelRefusalReason.Rejected;
}
