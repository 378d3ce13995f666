using Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Application.Interfaces;

/// <summary>
/// The DirectAdmin commands the provider runs. A refusal the panel gives comes back as a result; a transport or
/// protocol fault is thrown.
/// </summary>
public interface IDirectAdminApi
{
    /// <summary>The address of the panel a person signs in at.</summary>
    string ControlPanelUrl { get; }

    /// <summary>Whether the panel takes the configured credentials.</summary>
    Task<bool> CheckLoginAsync(CancellationToken ct);

    /// <summary>The names of the panel's users.</summary>
    Task<DirectAdminResult<IReadOnlyList<string>>> ListUsersAsync(CancellationToken ct);

    /// <summary>The names of the panel's resellers.</summary>
    Task<DirectAdminResult<IReadOnlyList<string>>> ListResellersAsync(CancellationToken ct);

    /// <summary>The names of the panel's packages.</summary>
    Task<DirectAdminResult<IReadOnlyList<string>>> ListPackagesAsync(CancellationToken ct);

    /// <summary>One account's record.</summary>
    Task<DirectAdminResult<DirectAdminUser>> GetUserAsync(string username, CancellationToken ct);

    /// <summary>One package's limits.</summary>
    Task<DirectAdminResult<DirectAdminFigures>> GetPackageAsync(string packageName, CancellationToken ct);

    /// <summary>What one account uses.</summary>
    Task<DirectAdminResult<DirectAdminFigures>> GetUsageAsync(string username, CancellationToken ct);

    /// <summary>Creates a user or a reseller.</summary>
    Task<DirectAdminResult> CreateUserAsync(DirectAdminNewUser user, CancellationToken ct);

    /// <summary>Suspends or unsuspends an account.</summary>
    Task<DirectAdminResult> SetSuspendedAsync(string username, bool suspended, CancellationToken ct);

    /// <summary>Removes an account.</summary>
    Task<DirectAdminResult> DeleteUserAsync(string username, CancellationToken ct);

    /// <summary>Moves an account to another package.</summary>
    Task<DirectAdminResult> ChangePackageAsync(string username, string packageName, CancellationToken ct);

    /// <summary>Gives an account a new password.</summary>
    Task<DirectAdminResult> ChangePasswordAsync(string username, string password, CancellationToken ct);

    /// <summary>A one-time sign-in address for the account, opening at <paramref name="targetPath"/> or at the root.</summary>
    Task<DirectAdminResult<string>> CreateLoginUrlAsync(string username, string? targetPath, CancellationToken ct);
}
