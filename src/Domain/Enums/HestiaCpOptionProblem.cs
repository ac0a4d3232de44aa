namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;

/// <summary>The product option an order gives in a form that cannot be used.</summary>
public enum HestiaCpOptionProblem
{
    None,
    IpAddress,
    Shell,
    LetsEncrypt,
}
