namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// What a package's figures say DirectAdmin should allow — read without the panel's own classes, so the translation is
/// this plugin's alone to test.
/// </summary>
/// <param name="DiskBytes">The most each account may use, in bytes — <see langword="null"/> where the package does not say.</param>
/// <param name="BandwidthBytes">The most each account may transfer in a month, in bytes — <see langword="null"/> where the package does not say.</param>
/// <param name="Mailboxes">The most each account may have — <see langword="null"/> where the package does not say.</param>
/// <param name="Databases">The most each account may have — <see langword="null"/> where the package does not say.</param>
/// <param name="Domains">The most each account may have — <see langword="null"/> where the package does not say.</param>
public sealed record DirectAdminFigures(
    long? DiskBytes,
    long? BandwidthBytes,
    int? Mailboxes,
    int? Databases,
    int? Domains);
