using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Renrelia.Hostpanel.Plugins.Softaculous.Domain;

/// <summary>
/// Forms the ownership note a licence is sold with.
/// </summary>
public static class SoftaculousNotes
{
    /// <summary>
    /// The longest reference written into a note as it stands; a longer one is replaced by its digest.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>
    /// Renders the ownership note for a licence sold with a hosting service: the characters of
    /// <paramref name="reference"/> when it is short enough and holds only ASCII letters, digits,
    /// <c>-</c>, <c>.</c> and <c>_</c>, and otherwise a SHA-256 digest of them.
    /// </summary>
    public static string For(string reference)
    {
        // Null, empty and whitespace-only references throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);

        // "svc-42" is kept as is, while "svc 42" or a 65-character reference becomes 64 lowercase
        // hex characters. Either way a note never exceeds MaxLength.
        return reference.Length <= MaxLength && reference.All(Plain)
            ? reference
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reference))).ToLowerInvariant();
    }

    /// <summary>
    /// Only ASCII letters and digits count, so a reference holding a letter such as é is replaced
    /// by its digest.
    /// </summary>
    private static bool Plain(char character) =>
        char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_';
}
