// Stand-in for the host panel's plugin SDK: what the host hands a plugin and what the plugin hands back.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The host's service an account belongs to.</summary>
/// <param name="ServiceId">The host's id of the service.</param>
/// <param name="ProvisioningRef">The account's name on the panel, once created.</param>
public sealed record PanelService(string ServiceId, string? ProvisioningRef);

/// <summary>The host's client an account is made for.</summary>
/// <param name="Email">The client's e-mail address.</param>
public sealed record PanelClient(string? Email);

/// <summary>A package as the host names it.</summary>
/// <param name="Name">The package's name on the panel.</param>
public sealed record PanelPackage(string Name);

/// <summary>One account of a list.</summary>
public sealed record PanelAccount(string Username, string? Domain, PanelAccountStatus Status, string? PackageName,
    string ControlPanelUrl);

/// <summary>Whether proposed names are ones the panel takes.</summary>
public sealed record PanelAccountNamesCheck(bool UsernameValid, bool DomainValid);

/// <summary>What an account signs in with, less its password.</summary>
public sealed record PanelLoginDetails(string Username, string? Email, string? Domain, string? IpAddress,
    string ControlPanelUrl);

/// <summary>A package's figures; null where the panel does not say.</summary>
public sealed record PanelPackageDetails(string Name, long? DiskBytes, long? BandwidthBytes, int? FtpAccounts,
    int? Mailboxes, int? Databases, int? Domains);

/// <summary>An account's usage beside its limits, read at one time; null where the panel does not say.</summary>
public sealed record PanelUsage(long? DiskUsedBytes, long? DiskLimitBytes, long? BandwidthUsedBytes,
    long? BandwidthLimitBytes, DateTimeOffset ReadAt)
{
    /// <summary>Mailboxes used.</summary>
    public int? MailboxesUsed { get; init; }
    /// <summary>Mailboxes allowed.</summary>
    public int? MailboxesLimit { get; init; }
    /// <summary>Databases used.</summary>
    public int? DatabasesUsed { get; init; }
    /// <summary>Databases allowed.</summary>
    public int? DatabasesLimit { get; init; }
    /// <summary>Domains used.</summary>
    public int? DomainsUsed { get; init; }
    /// <summary>Domains allowed.</summary>
    public int? DomainsLimit { get; init; }
}
