using System;
using System.Diagnostics.CodeAnalysis;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// The result of a call: a code, and a value that exists exactly when that
/// code is a success.
/// </summary>
public sealed class HestiaCpReply<T>
    where T : class
{
    private readonly T? _value;

    private HestiaCpReply(HestiaCpReturnCode code, T? value)
    {
        Code = code;
        _value = value;
    }

    public HestiaCpReturnCode Code { get; }

    public static HestiaCpReply<T> Success(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new HestiaCpReply<T>(HestiaCpReturnCode.Ok, value);
    }

    public static HestiaCpReply<T> Failure(HestiaCpReturnCode code)
    {
        // Without this check, an Ok reply with no value would break the pairing that TryGet relies
        // on.
        if (code == HestiaCpReturnCode.Ok)
        {
            throw new ArgumentException("A failure cannot carry the code of a success.", nameof(code));
        }

        return new HestiaCpReply<T>(code, null);
    }

    /// <summary>
    /// Success refuses null and Failure refuses Ok, so this returns true exactly when Code is Ok.
    /// </summary>
    public bool TryGet([NotNullWhen(true)] out T? value)
    {
        value = _value;
        return value != null;
    }
}
