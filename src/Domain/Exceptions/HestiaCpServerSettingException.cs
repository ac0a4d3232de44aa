namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Exceptions;

/// <summary>
/// Raised when a stored server setting value does not hold a valid form for its
/// field (ADR-0096).
/// </summary>
public sealed class HestiaCpServerSettingException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="HestiaCpServerSettingException"/> class.</summary>
    /// <param name="message">The human-readable failure detail.</param>
    public HestiaCpServerSettingException(string message)
        : base(message)
    {
    }
}
