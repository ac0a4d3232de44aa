using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// The two ways a quantity reaches Hestia, and the conversion between them.
/// </summary>
/// <remarks>
/// Sizes are read as megabyte counts and converted to bytes with decimal
/// arithmetic, so that the result lands exactly on a megabyte boundary rather
/// than several ulp either side of one. Counts are read as plain integers.
/// </remarks>
public static class HestiaCpQuantity
{
    public const long BytesPerMegabyte = 1048576L;

    /// <summary>
    /// Parses a megabyte count into the integer byte value, using decimal
    /// arithmetic so the conversion is exact.
    /// <para>
    /// The culture is invariant and the input is never trimmed.
    /// </para>
    /// </summary>
    public static long? BytesFromMegabytes(string? megabytes)
    {
        // These styles refuse signs, whitespace, group separators and exponents. "1.5" is
        // accepted.
        if (!decimal.TryParse(megabytes, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed)
            || parsed < 0m)
        {
            return null;
        }

        // A megabyte count large enough to overflow a long is not a limit.
        // Refusing it here is what stops the conversion below from throwing.
        if (parsed > 8796093022207L)
        {
            return null;
        }

        // The cast drops any fraction of a byte. For example, 1.5 gives 1572864, and 0.0000001
        // gives 0.
        return (long)(parsed * BytesPerMegabyte);
    }

    /// <summary>
    /// Parses a count Hestia wrote as a plain integer. Anything else, including
    /// signs and surrounding whitespace, is refused.
    /// </summary>
    public static int? CountFrom(string? count) =>
        int.TryParse(count, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
}
