namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// An account to create.
/// </summary>
/// <param name="Username">The account's name.</param>
/// <param name="Password">The account's password.</param>
/// <param name="Email">The owner's e-mail address.</param>
/// <param name="Domain">The account's main domain.</param>
/// <param name="PackageName">The package the account goes on.</param>
/// <param name="IpAddress">The address to serve it at, or <see langword="null"/> to let the panel assign one.</param>
/// <param name="IsReseller">Whether the account is a reseller.</param>
public sealed record DirectAdminNewUser(
    string Username,
    string Password,
    string Email,
    string Domain,
    string PackageName,
    string? IpAddress,
    bool IsReseller);
