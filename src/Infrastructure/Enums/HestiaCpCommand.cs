namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Enums;

/// <summary>The panel commands this plug-in sends; HestiaCpCommandNames.For names each one.</summary>
internal enum HestiaCpCommand
{
    AddUser,
    AddDomain,
    SuspendUser,
    UnsuspendUser,
    DeleteUser,
    ChangeUserPackage,
    ChangeUserPassword,
    ListUser,
    ListUsers,
    ListWebDomains,
    ListUserPackages,
    ListSysConfig,
    ListSysIps,
    ListSysShells,
    ChangeUserShell,
    ScheduleLetsEncryptDomain,
}
