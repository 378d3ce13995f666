namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// A path on the panel a sign-in may redirect to.
/// </summary>
public static class DirectAdminPaths
{
    /// <summary>
    /// Whether the panel may redirect to the path after a sign-in.
    /// </summary>
    /// <param name="path">The candidate path.</param>
    public static bool IsAccepted(string? path)
    {
        // The path must stay on the panel: one leading slash, because "//host" names another host.
        if (string.IsNullOrEmpty(path) || path[0] != '/' || path.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        // A backslash can read as a slash, and white space or a control character can split the redirect.
        return !path.Any(character => character == '\\' || char.IsWhiteSpace(character) || char.IsControl(character));
    }
}
