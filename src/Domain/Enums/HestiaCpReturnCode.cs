namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;

/// <summary>HestiaCP's documented return codes that this plug-in tells apart.</summary>
public enum HestiaCpReturnCode
{
    Ok = 0,
    InvalidArguments = 1,
    InvalidObject = 2,
    NotExist = 3,
    Exists = 4,
    Suspended = 5,
    Unsuspended = 6,
    LimitReached = 8,
    Password = 9,
    Forbidden = 10,
    Disabled = 11,
    DiskFull = 13,
    ApiDisabled = 21,

    /// <summary>Any other value; HestiaCpReturnCodes.TryParse keeps the raw number beside it.</summary>
    UpstreamFailure = 1000,
}
