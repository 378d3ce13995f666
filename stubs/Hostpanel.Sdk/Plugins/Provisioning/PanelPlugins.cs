// Stand-in for the host panel's plugin SDK: the plugin interfaces the host calls.
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The account verbs every provisioning plugin answers.</summary>
public interface IProvisioningPlugin
{
    /// <summary>Creates an account at the context's level.</summary>
    Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct);
    /// <summary>Suspends an account.</summary>
    Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct);
    /// <summary>Unsuspends an account.</summary>
    Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct);
    /// <summary>Removes an account.</summary>
    Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct);
    /// <summary>Moves an account to another package.</summary>
    Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct);
    /// <summary>Gives an account a new password.</summary>
    Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct);
}

/// <summary>The server-wide and usage verbs of a panel.</summary>
public interface IProvisioningPanelPlugin
{
    /// <summary>Reads an account's usage.</summary>
    Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct);
    /// <summary>Tests the server's connection.</summary>
    Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);
    /// <summary>Lists one page of accounts.</summary>
    Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct);
}

/// <summary>The sign-in verbs of a panel.</summary>
public interface IProvisioningPanelLoginPlugin
{
    /// <summary>Issues a single sign-on link.</summary>
    Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct);
    /// <summary>Reads what an account signs in with.</summary>
    Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(PanelAccountContext context,
        CancellationToken ct);
}

/// <summary>The package verbs of a panel.</summary>
public interface IProvisioningPanelPackagesPlugin
{
    /// <summary>Lists the server's packages with their figures.</summary>
    Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(
        PanelListPackagesContext context, CancellationToken ct);
}

/// <summary>The local naming rules of a panel.</summary>
public interface IProvisioningPanelAccountRulesPlugin
{
    /// <summary>Checks proposed names without asking the panel.</summary>
    Task<PanelAccountNamesCheck> CheckAccountNamesAsync(PanelAccountNamesContext context, CancellationToken ct);
}

/// <summary>The reseller verbs of a panel.</summary>
public interface IProvisioningPanelResellerPlugin
{
    /// <summary>Creates a reseller.</summary>
    Task<PanelCreateResult> CreateResellerAsync(PanelCreateAccountContext context, CancellationToken ct);
    /// <summary>Lists one page of resellers.</summary>
    Task<PanelAccountListResult> ListResellersAsync(PanelListAccountsContext context, CancellationToken ct);
}
