using System.Linq;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Domain;

/// <summary>
/// The shape of a domain name, separately from what it means for a user.
/// </summary>
/// <remarks>
/// A valid name can be sent as an argument, is at most 253 characters long and
/// has at least two dot-separated labels. Each label is 1 to 63 ASCII letters,
/// digits or hyphens and neither starts nor ends with a hyphen.
/// </remarks>
public static class HestiaCpDomainName
{
    private const int MaxLength = 253;
    private const int MaxLabelLength = 63;

    public static bool IsValid([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string value)
    {
        if (!HestiaCpArgument.IsSendable(value) || value.Length > MaxLength)
        {
            return false;
        }

        // Split keeps empty entries, so a leading, trailing or doubled dot yields an empty label
        // that IsLabel refuses. For example, "example.com." gives three labels, the last one
        // empty.
        var labels = value.Split('.');
        // A single label such as "localhost" is refused.
        return labels.Length >= 2 && labels.All(IsLabel);
    }

    private static bool IsLabel(string label) =>
        label.Length is >= 1 and <= MaxLabelLength
        && label[0] is not '-'
        && label[^1] is not '-'
        && label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
}
