namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// An account name DirectAdmin takes, read without the panel behind it.
/// </summary>
/// <remarks>
/// The rule is DirectAdmin's own: a lowercase ASCII letter first, then lowercase letters and digits, at most
/// <see cref="MaxLength"/> characters in all.
/// </remarks>
public static class DirectAdminUsernames
{
    /// <summary>The most characters a name may take, DirectAdmin's default limit.</summary>
    public const int MaxLength = 10;

    /// <summary>
    /// Whether the text is a name DirectAdmin takes.
    /// </summary>
    /// <param name="username">The candidate name.</param>
    public static bool IsValid(string? username)
    {
        // Null, empty and over-long names fail, and so does one starting with a digit.
        if (string.IsNullOrEmpty(username)
            || username.Length > MaxLength
            || username[0] is not (>= 'a' and <= 'z'))
        {
            return false;
        }

        foreach (var character in username)
        {
            // Only lowercase ASCII letters and digits pass, so an uppercase letter, a hyphen or an
            // underscore fails.
            if (character is not (>= 'a' and <= 'z' or >= '0' and <= '9'))
            {
                return false;
            }
        }

        return true;
    }
}
