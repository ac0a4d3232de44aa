/*
 * Sealed exception that carries only a message, so callers can catch it separately.
 */
namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Exceptions;

public sealed class HestiaCpAccessRejectedException : Exception
{
    public HestiaCpAccessRejectedException(string message) : base(message) { }
}
