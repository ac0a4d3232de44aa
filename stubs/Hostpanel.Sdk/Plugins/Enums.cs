// A stand-in of the host's SDK: the enumerations a provisioning plug-in answers with.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PanelRefusalReason
{
    Rejected,
    InvalidUsername,
    InvalidPassword,
    InvalidDomain,
    InvalidPackage,
    InvalidIpAddress,
    IpInUse,
}

public enum PanelAccountLevel
{
    User,
    Reseller,
}

public enum PanelConnectionOutcome
{
    NotConfigured,
    NotAuthenticated,
    ConnectionFailed,
}

public enum PanelAccountStatus
{
    Active,
    Suspended,
}
