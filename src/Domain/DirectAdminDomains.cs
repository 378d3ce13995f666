namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// A domain DirectAdmin can serve, read without a hosting library behind it.
/// </summary>
/// <remarks>
/// <para>
/// DirectAdmin keys every service to a domain's name, and refuses a request naming one that is not valid — so the
/// application checks first.
/// </para>
/// <para>
/// The rule is bare ASCII, two or more dot-separated labels of letters, digits and hyphens with no hyphen at a
/// label's start or end.
/// </para>
/// </remarks>
public static class DirectAdminDomains
{
    /// <summary>The most characters a fully qualified name may take, RFC 1035, counting the separating dots.</summary>
    public const int MaxLength = 253;

    /// <summary>The most characters one label of a name may take, RFC 1035.</summary>
    public const int MaxLabelLength = 63;

    /// <summary>The character separating one label from the next.</summary>
    private const char LabelSeparator = '.';

    /// <summary>
    /// Whether the text names a domain DirectAdmin can serve.
    /// </summary>
    /// <param name="domain">The candidate name.</param>
    public static bool IsValid(string? domain)
    {
        // Length is checked before splitting. Requiring a dot rejects single-label names such as
        // "localhost".
        if (string.IsNullOrEmpty(domain)
            || domain.Length > MaxLength
            || !domain.Contains(LabelSeparator))
        {
            return false;
        }

        // A leading, trailing or doubled dot produces an empty label, which is rejected, so
        // "example.com." fails.
        foreach (var label in domain.Split(LabelSeparator))
        {
            if (!IsValidLabel(label))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether the text is one valid label.
    /// </summary>
    /// <param name="label">The candidate label.</param>
    private static bool IsValidLabel(string label)
    {
        if (label.Length > MaxLabelLength || label.Length == 0)
        {
            return false;
        }

        if (label[0] == '-' || label[^1] == '-')
        {
            return false;
        }

        foreach (var character in label)
        {
            // Only ASCII letters, digits and hyphens pass, so an internationalized name must
            // arrive in its "xn--" form. An underscore is rejected.
            if (character is not (>= 'a' and <= 'z'
                    or >= 'A' and <= 'Z'
                    or >= '0' and <= '9'
                    or '-'))
            {
                return false;
            }
        }

        return true;
    }
}
