using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// Reads a size DirectAdmin writes in megabytes.
/// </summary>
public static class DirectAdminMegabytes
{
    /// <summary>The bytes in one megabyte.</summary>
    private const decimal BytesPerMegabyte = 1024 * 1024;

    /// <summary>
    /// Reads a size as bytes, rounded down, or nothing when it is unlimited, blank, negative, not a number or too
    /// large for a count of bytes.
    /// </summary>
    /// <param name="megabytes">What DirectAdmin wrote, a fraction allowed.</param>
    public static long? ToBytes(string? megabytes) =>
        decimal.TryParse(megabytes, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out var value)
        && value <= long.MaxValue / BytesPerMegabyte ? (long)decimal.Floor(value * BytesPerMegabyte) : null;
}
