namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// One account's record as DirectAdmin reports it.
/// </summary>
/// <param name="Domain">The account's main domain.</param>
/// <param name="PackageName">The package the account is on.</param>
/// <param name="Suspended">Whether the account is suspended.</param>
/// <param name="IpAddress">The address the account is served at.</param>
/// <param name="Limits">What the account is allowed.</param>
public sealed record DirectAdminUser(
    string? Domain,
    string? PackageName,
    bool Suspended,
    string? IpAddress,
    DirectAdminFigures Limits);
