// The host's part, and no more: it hands the plugin an HTTP client, a configuration and a console logger, takes
// the server from the environment, runs the one verb its command line names and prints the result.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Application;

// By default the stand-in DirectAdmin server and its administrator.
var server = new PanelServerConnection("example",
    Environment.GetEnvironmentVariable("DIRECTADMIN_URL") ?? "http://127.0.0.1:2222",
    Environment.GetEnvironmentVariable("DIRECTADMIN_USERNAME") ?? "admin",
    Environment.GetEnvironmentVariable("DIRECTADMIN_PASSWORD") ?? "admin-pass",
    Environment.GetEnvironmentVariable("DIRECTADMIN_API_TOKEN"));

// Disposing the factory at the end of the block lets the console logger finish writing what the
// provider logged before the program returns.
using (var loggers = LoggerFactory.Create(logging => logging.AddConsole()))
{
    // The provider gets a configuration built from no sources and the ExampleTransport below,
    // which hands back the same HttpClient whatever server it is given.
    var provider = new DirectAdminProvisioningProvider(new ConfigurationBuilder().Build(),
        loggers.CreateLogger<DirectAdminProvisioningProvider>(), new ExampleTransport());

    // The host reaches the plugin only through the SDK's plugin interfaces.
    IProvisioningPlugin accounts = provider;
    // One provider object stands behind all six interface views, and each verb below calls through
    // the view that declares its method.
    IProvisioningPanelPlugin panel = provider;
    IProvisioningPanelLoginPlugin login = provider;
    IProvisioningPanelPackagesPlugin packages = provider;
    IProvisioningPanelAccountRulesPlugin rules = provider;
    IProvisioningPanelResellerPlugin resellers = provider;
    // No call can be cancelled, since every one gets CancellationToken.None.
    var ct = CancellationToken.None;

    // Positions past the end of the command line give null, so a missing argument never throws;
    // most callers then replace null with an empty string.
    string? Arg(int index) => index < args.Length ? args[index] : null;
    // The second argument is the account name for every per-account verb. The listing verbs read
    // it as their cursor and ignore this service.
    var service = new PanelService("example", Arg(1));
    PanelCreateAccountContext NewAccount(PanelAccountLevel level) => new(server, service, new PanelClient(Arg(5)),
        new PanelPackage(Arg(4) ?? ""), Arg(1) ?? "", Arg(2) ?? "", Arg(3) ?? "",
        Arg(6) is { } ip ? new Dictionary<string, string> { ["ip"] = ip } : new Dictionary<string, string>(), level);

    // Each known verb awaits one call and boxes its result. An unknown or missing verb takes the
    // default arm and gives null.
    object? result = Arg(0) switch
    {
        "create-account" => await accounts.CreateAccountAsync(NewAccount(PanelAccountLevel.User), ct),
        "create-reseller" => await resellers.CreateResellerAsync(NewAccount(PanelAccountLevel.Reseller), ct),
        "check-names" => await rules.CheckAccountNamesAsync(new PanelAccountNamesContext(Arg(1), Arg(2)), ct),
        "suspend" => await accounts.SuspendAccountAsync(new PanelSuspendContext(server, service), ct),
        "unsuspend" => await accounts.UnsuspendAccountAsync(new PanelAccountContext(server, service), ct),
        "terminate" => await accounts.TerminateAccountAsync(new PanelTerminateContext(server, service), ct),
        "change-package" => await accounts.ChangePackageAsync(
            new PanelChangePackageContext(server, service, new PanelPackage(Arg(2) ?? "")), ct),
        "change-password" => await accounts.ChangePasswordAsync(
            new PanelChangePasswordContext(server, service, Arg(2) ?? ""), ct),
        "sso" => await login.CreateSsoLinkAsync(new PanelSsoContext(server, service, Arg(2)), ct),
        "usage" => await panel.GetUsageAsync(new PanelAccountContext(server, service), ct),
        "login-details" => await login.GetLoginDetailsAsync(new PanelAccountContext(server, service), ct),
        "packages" => await packages.ListPackagesAsync(new PanelListPackagesContext(server), ct),
        "test-connection" => await panel.TestConnectionAsync(new PanelTestConnectionContext(server), ct),
        "accounts" => await panel.ListAccountsAsync(
            new PanelListAccountsContext(server, PanelAccountLevel.User, Arg(1)), ct),
        "resellers" => await resellers.ListResellersAsync(
            new PanelListAccountsContext(server, PanelAccountLevel.Reseller, Arg(1)), ct),
        _ => null,
    };

    // Only the default arm is written to give null, so this branch prints the usage text on
    // standard error instead of a result.
    if (result == null)
    {
        Console.Error.WriteLine("Verbs: create-account|create-reseller NAME PASSWORD DOMAIN PACKAGE EMAIL [IP], "
            + "check-names NAME DOMAIN, suspend|unsuspend|terminate|usage|login-details NAME, change-package NAME PACKAGE, "
            + "change-password NAME PASSWORD, sso NAME [PATH], packages, test-connection, accounts|resellers [CURSOR]");
        // A usage error returns 2, apart from the 0 returned after any verb has run.
        return 2;
    }

    // A result's own ToString need not list the items in a collection it holds, so the two list
    // shapes are expanded below.
    Console.WriteLine(result);

    // A list's items print one a line.
    IEnumerable<object> items = result switch
    {
        PanelAccountListResult page => page.Accounts,
        ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason> list => list.Value ?? [],
        _ => [],
    };

    // Any other result, and a package list whose Value is null, gives an empty sequence, so
    // nothing more prints.
    foreach (var item in items)
        Console.WriteLine($"  {item}");
}

// This 0 is returned whatever the verb's outcome, refusals included, since the outcome is in the
// printed result.
return 0;

/// <summary>The host's transport: one HTTP client for every server.</summary>
internal sealed class ExampleTransport : IPanelTransport
{
    /// <summary>The client every call shares.</summary>
    private readonly HttpClient _client = new();

    /// <inheritdoc />
    public HttpClient CreateClient(PanelServerConnection server) => _client;
}
