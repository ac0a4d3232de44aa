/*
 * Translates HestiaCpCommand enum members into literal HestiaCP command names such as
 * v-list-users, so callers name commands by enum instead of by string. The mapping is a switch
 * expression, so each new enum member needs an arm here. Without one, For throws
 * ArgumentOutOfRangeException at run time, not at compile time.
 */
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Enums;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure;

internal static class HestiaCpCommandNames
{
    /// <summary>
    /// Kept as a constant so every caller uses the same json literal.
    /// </summary>
    public const string JsonFormat = "json";

    /// <summary>
    /// For(HestiaCpCommand.ListSysIps) returns v-list-sys-ips; a value cast to the enum that has no
    /// arm falls to the discard case and throws.
    /// </summary>
    public static string For(HestiaCpCommand command) => command switch
    {
        HestiaCpCommand.AddUser                => "v-add-user",
        HestiaCpCommand.AddDomain              => "v-add-domain",
        HestiaCpCommand.SuspendUser            => "v-suspend-user",
        HestiaCpCommand.UnsuspendUser          => "v-unsuspend-user",
        HestiaCpCommand.DeleteUser             => "v-delete-user",
        HestiaCpCommand.ChangeUserPackage      => "v-change-user-package",
        HestiaCpCommand.ChangeUserPassword     => "v-change-user-password",
        HestiaCpCommand.ListUser               => "v-list-user",
        HestiaCpCommand.ListUsers              => "v-list-users",
        HestiaCpCommand.ListWebDomains         => "v-list-web-domains",
        HestiaCpCommand.ListUserPackages       => "v-list-user-packages",
        HestiaCpCommand.ListSysConfig          => "v-list-sys-config",
        HestiaCpCommand.ListSysIps             => "v-list-sys-ips",
        HestiaCpCommand.ListSysShells              => "v-list-sys-shells",
        HestiaCpCommand.ChangeUserShell        => "v-change-user-shell",
        HestiaCpCommand.ScheduleLetsEncryptDomain => "v-schedule-letsencrypt-domain",
        _ => throw new ArgumentOutOfRangeException(nameof(command), command, "Not a HestiaCP command of this plugin.")
    };
}
