using System.Net;
using System.Net.Sockets;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// Reads the product options a DirectAdmin account is created with.
/// </summary>
public static class DirectAdminProductOptions
{
    /// <summary>The option naming the address an account is served at.</summary>
    public const string AddressOption = "ip";

    /// <summary>
    /// Reads the address option: absent or blank is no address, so the panel assigns one.
    /// </summary>
    /// <param name="options">The product's options.</param>
    /// <param name="address">The address, or <see langword="null"/> when the option names none.</param>
    /// <returns>Whether the option is absent, blank or an IPv4 or IPv6 address.</returns>
    public static bool TryReadAddress(IReadOnlyDictionary<string, string> options, out string? address)
    {
        address = null;

        if (!options.TryGetValue(AddressOption, out var text) || string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        text = text.Trim();

        // An IPv4 address must be written in full, so a short form such as "1" (read as 0.0.0.1) fails.
        if (!IPAddress.TryParse(text, out var parsed)
            || (parsed.AddressFamily == AddressFamily.InterNetwork && parsed.ToString() != text))
        {
            return false;
        }

        address = text;
        return true;
    }
}
