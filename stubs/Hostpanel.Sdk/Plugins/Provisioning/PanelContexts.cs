// Stand-in for the host panel's plugin SDK: what each verb is called with.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>A verb on one existing account.</summary>
public record PanelAccountContext(PanelServerConnection Server, PanelService Service);

/// <summary>A suspension of one account.</summary>
public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service)
    : PanelAccountContext(Server, Service);

/// <summary>A removal of one account.</summary>
public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service)
    : PanelAccountContext(Server, Service);

/// <summary>A move of one account to another package.</summary>
public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package)
    : PanelAccountContext(Server, Service);

/// <summary>A new password for one account.</summary>
public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service, string NewPassword)
    : PanelAccountContext(Server, Service);

/// <summary>A single sign-on link for one account, opening at <paramref name="TargetPath"/>.</summary>
public sealed record PanelSsoContext(PanelServerConnection Server, PanelService Service, string? TargetPath)
    : PanelAccountContext(Server, Service);

/// <summary>A new account.</summary>
public sealed record PanelCreateAccountContext(PanelServerConnection Server, PanelService Service, PanelClient Client,
    PanelPackage Package, string Username, string Password, string DomainName,
    IReadOnlyDictionary<string, string> ProductOptions, PanelAccountLevel Level);

/// <summary>Names to check; a null one was not proposed.</summary>
public sealed record PanelAccountNamesContext(string? Username, string? DomainName);

/// <summary>A read of the server's packages.</summary>
public sealed record PanelListPackagesContext(PanelServerConnection Server);

/// <summary>A test of the server's connection.</summary>
public sealed record PanelTestConnectionContext(PanelServerConnection Server);

/// <summary>A read of one page of accounts at one level, after <paramref name="Cursor"/>.</summary>
public sealed record PanelListAccountsContext(PanelServerConnection Server, PanelAccountLevel Level, string? Cursor);
