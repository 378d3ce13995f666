using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// Reads the count DirectAdmin reports for an enumeration.
/// </summary>
public static class DirectAdminCounts
{
    /// <summary>
    /// Reads a count, or nothing when it is not a non-negative number.
    /// </summary>
    /// <param name="count">What DirectAdmin wrote.</param>
    public static int? ToCount(string? count) =>
        int.TryParse(count, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var value) ? value : null;
}
