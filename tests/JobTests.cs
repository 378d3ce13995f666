/*
 * Runs each provider job end to end against a test panel that every test starts for itself and
 * disposes, so no test sees another's changes. The assertions rest on what that panel starts with:
 * users alice (active, package basic, domain alice.example) and bob (suspended, package pro),
 * reseller carol (package pro), and packages basic and pro. NewAccount builds create proposals
 * whose defaults each case overrides in part. NamesAsync reads one page of names through the
 * provider's own listing, which many tests use to check what a job left behind.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Tests;

/// <summary>Each job of the provider, end to end against the stand-in DirectAdmin server.</summary>
public sealed class JobTests
{
    /// <summary>A create of a new account with the given name, domain and package.</summary>
    private static PanelCreateAccountContext NewAccount(PanelServerConnection server, string username,
        string domain = "new.example", string package = "basic", PanelAccountLevel level = PanelAccountLevel.User,
        string? email = "owner@example.com", string? ip = null)
        => new(server, TestPanel.Service(null), new PanelClient(email), new PanelPackage(package), username, "pw-1",
            domain, ip == null ? new Dictionary<string, string>() : new() { ["ip"] = ip }, level);

    /// <summary>The names on one page of users or resellers.</summary>
    private static async Task<string[]> NamesAsync(TestPanel panel, PanelAccountLevel level, string? cursor = null)
        => (await panel.Provider.ListAccountsAsync(new PanelListAccountsContext(panel.Server, level, cursor), default))
            .Accounts.Select(account => account.Username).ToArray();

    [Fact]
    public async Task CreateAccount_CreatesAUserAndHandsItBackWhenRepeated()
    {
        await using var panel = await TestPanel.StartAsync();
        var create = NewAccount(panel.Server, "dave");

        // The created result carries the panel's address with a trailing slash.
        Assert.Equal(PanelCreateResult.Created("dave", panel.Server.Url + "/"),
            await panel.Provider.CreateAccountAsync(create, default));
        Assert.Contains("dave", await NamesAsync(panel, PanelAccountLevel.User));

        // Repeated with another package, it is handed back as it stands.
        var again = await panel.Provider.CreateAccountAsync(create with { Package = new("pro") }, default);
        // Repeating the create returns AlreadyExists with the domain the panel holds, even though
        // the repeat asked for another package.
        Assert.Equal(("AlreadyExists", "new.example"), (again.Outcome, again.Domain));
    }

    [Fact]
    public async Task CreateReseller_CreatesResellersByEitherVerb()
    {
        await using var panel = await TestPanel.StartAsync();

        // The reseller verb makes a reseller even from a proposal at User level, and the account
        // verb makes one when the level is Reseller.
        Assert.Equal("Created", (await panel.Provider.CreateResellerAsync(NewAccount(panel.Server, "erin"), default)).Outcome);
        Assert.Equal("Created", (await panel.Provider.CreateAccountAsync(
            NewAccount(panel.Server, "fred", "fred.example", level: PanelAccountLevel.Reseller), default)).Outcome);
        // Both new resellers join carol in name order, and the user list still holds only the two
        // users the panel started with.
        Assert.Equal(["carol", "erin", "fred"], await NamesAsync(panel, PanelAccountLevel.Reseller));
        Assert.Equal(["alice", "bob"], await NamesAsync(panel, PanelAccountLevel.User));
    }

    [Fact]
    public async Task CreateAccount_RefusesANameHeldByTheOtherKind()
    {
        await using var panel = await TestPanel.StartAsync();

        // carol is a reseller, so a user proposal with her name must be refused as ServerError,
        // not reported as AlreadyExists.
        Assert.Equal(PanelCreateResult.Refused(PanelRefusalReason.ServerError),
            await panel.Provider.CreateAccountAsync(NewAccount(panel.Server, "carol"), default));
    }

    /// <summary>
    /// Each of the first four cases breaks one rule: a name starting with a digit, a domain with an
    /// underscore, a blank email, and an IPv4 address with three parts. The last case is valid,
    /// with an IPv6 address, so it passes those checks and reaches for an endpoint that cannot be
    /// built.
    /// </summary>
    [Theory]
    [InlineData("1abc", "new.example", "owner@example.com", null, PanelRefusalReason.InvalidAccountName)]
    [InlineData("gina", "new_example", "owner@example.com", null, PanelRefusalReason.InvalidDomain)]
    [InlineData("gina", "new.example", " ", null, PanelRefusalReason.ServerError)]
    [InlineData("gina", "new.example", "owner@example.com", "10.0.0", PanelRefusalReason.ServerError)]
    [InlineData("gina", "new.example", "owner@example.com", "::1", PanelRefusalReason.ConnectionFailed)]
    public async Task CreateAccount_RefusesAnInvalidProposalBeforeAnyRequest(string username, string domain,
        string email, string? ip, PanelRefusalReason reason)
    {
        // With no usable endpoint, a proposal that reached for the panel answers ConnectionFailed.
        var nowhere = new PanelServerConnection("s0", null, null, null, null);
        // The started panel goes unused, because every proposal here targets the connection with
        // no address.
        await using var panel = await TestPanel.StartAsync();

        Assert.Equal(PanelCreateResult.Refused(reason), await panel.Provider.CreateAccountAsync(
            NewAccount(nowhere, username, domain, email: email, ip: ip), default));
    }

    /// <summary>
    /// The panel has no package gold, and alice already holds alice.example, so both creates must
    /// be refused from the panel's answer.
    /// </summary>
    [Theory]
    [InlineData("new.example", "gold", PanelRefusalReason.PackageNotFound)]
    [InlineData("alice.example", "basic", PanelRefusalReason.InvalidDomain)]
    public async Task CreateAccount_RefusesWhatThePanelDoesNotHold(string domain, string package,
        PanelRefusalReason reason)
    {
        await using var panel = await TestPanel.StartAsync();

        Assert.Equal(PanelCreateResult.Refused(reason), await panel.Provider.CreateAccountAsync(
            NewAccount(panel.Server, "gina", domain, package), default));
        // No gina is left among the users after either refusal.
        Assert.Equal(["alice", "bob"], await NamesAsync(panel, PanelAccountLevel.User));
    }

    [Fact]
    public async Task CheckAccountNames_ChecksOnlyTheNamesGiven()
    {
        await using var panel = await TestPanel.StartAsync();

        // Alice differs from the stored alice only in case, and alice.example is alice's domain,
        // so the expected flags rest on the panel's records.
        Assert.Equal(new PanelAccountNamesCheck(false, true),
            await panel.Provider.CheckAccountNamesAsync(new PanelAccountNamesContext("Alice", "alice.example"), default));
        // The second call gives no username and localhost, which the domain rule in RuleTests
        // rejects; its expected flags are the reverse of the first call's.
        Assert.Equal(new PanelAccountNamesCheck(true, false),
            await panel.Provider.CheckAccountNamesAsync(new PanelAccountNamesContext(null, "localhost"), default));
    }

    [Fact]
    public async Task Suspend_SuspendsOnceAndThenIsAlreadyDone()
    {
        await using var panel = await TestPanel.StartAsync();
        var context = new PanelSuspendContext(panel.Server, TestPanel.Service("alice"));

        // The first suspend gives Done. Repeating it gives AlreadyDone rather than a second Done
        // or an error.
        Assert.Equal(PanelActionResult.Done(), await panel.Provider.SuspendAccountAsync(context, default));
        Assert.Equal(PanelActionResult.AlreadyDone(), await panel.Provider.SuspendAccountAsync(context, default));
        // An account the panel does not hold gives NotFound, not a refusal or an exception.
        Assert.Equal(PanelActionResult.NotFound(), await panel.Provider.SuspendAccountAsync(
            context with { Service = TestPanel.Service("nobody") }, default));
    }

    [Fact]
    public async Task Unsuspend_UnsuspendsASuspendedAccount()
    {
        await using var panel = await TestPanel.StartAsync();
        var context = new PanelAccountContext(panel.Server, TestPanel.Service("bob"));

        // bob starts out suspended, so unsuspending him gives Done.
        Assert.Equal(PanelActionResult.Done(), await panel.Provider.UnsuspendAccountAsync(context, default));
        // The cursor alice asks for the accounts after alice, so Accounts[0] is bob, whose status
        // must now be Active.
        Assert.Equal(PanelAccountStatus.Active, (await panel.Provider.ListAccountsAsync(
            new PanelListAccountsContext(panel.Server, PanelAccountLevel.User, "alice"), default)).Accounts[0].Status);
    }

    [Fact]
    public async Task Terminate_RemovesTheAccountAndCountsAGoneOneAsDone()
    {
        await using var panel = await TestPanel.StartAsync();
        var context = new PanelTerminateContext(panel.Server, TestPanel.Service("alice"));

        Assert.Equal(PanelActionResult.Done(), await panel.Provider.TerminateAccountAsync(context, default));
        Assert.Equal(["bob"], await NamesAsync(panel, PanelAccountLevel.User));
        // Terminating an account that is already gone counts as AlreadyDone, unlike suspend, which
        // gives NotFound for an unknown name.
        Assert.Equal(PanelActionResult.AlreadyDone(), await panel.Provider.TerminateAccountAsync(context, default));
    }

    [Fact]
    public async Task ChangePackage_MovesTheAccountToAnExistingPackage()
    {
        await using var panel = await TestPanel.StartAsync();
        var context = new PanelChangePackageContext(panel.Server, TestPanel.Service("alice"), new PanelPackage("pro"));

        Assert.Equal(PanelActionResult.Done(), await panel.Provider.ChangePackageAsync(context, default));
        // Moving alice to pro a second time gives AlreadyDone, because she already has that
        // package.
        Assert.Equal(PanelActionResult.AlreadyDone(), await panel.Provider.ChangePackageAsync(context, default));
        // A package the panel does not hold is refused as PackageNotFound.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.PackageNotFound), await panel.Provider.ChangePackageAsync(
            context with { Package = new("gold") }, default));
    }

    [Fact]
    public async Task ChangePassword_SetsAPasswordTheAccountSignsInWith()
    {
        await using var panel = await TestPanel.StartAsync();

        Assert.Equal(PanelActionResult.Done(), await panel.Provider.ChangePasswordAsync(
            new PanelChangePasswordContext(panel.Server, TestPanel.Service("alice"), "fresh-pass"), default));
        // Signing in as alice with the new password must succeed.
        Assert.True(await panel.Client(panel.Server with { Username = "alice", Password = "fresh-pass" })
            .CheckLoginAsync(default));
        // The old password must now fail, which shows the password really changed.
        Assert.False(await panel.Client(panel.Server with { Username = "alice", Password = "alice-pass" })
            .CheckLoginAsync(default));
    }

    [Fact]
    public async Task CreateSsoLink_IssuesALinkThatOpensOnceAtThePath()
    {
        await using var panel = await TestPanel.StartAsync();
        var link = await panel.Provider.CreateSsoLinkAsync(
            new PanelSsoContext(panel.Server, TestPanel.Service("alice"), "/CMD_FILE_MANAGER"), default);
        // Automatic redirects are off, so the first response's status and Location header can be
        // read directly.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        using var first = await browser.GetAsync(link.Url);
        // The link's first use must redirect to the path the context asked for.
        Assert.Equal((HttpStatusCode.Redirect, "/CMD_FILE_MANAGER"), (first.StatusCode, first.Headers.Location?.ToString()));
        using var second = await browser.GetAsync(link.Url);
        // Its second use must get 403, so a link works only once.
        Assert.Equal(HttpStatusCode.Forbidden, second.StatusCode);
    }

    [Fact]
    public async Task GetUsage_ReadsUsageBesideLimitsAtTheClocksTime()
    {
        var now = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // A fixed clock makes the time stamped on the usage known in advance.
        await using var panel = await TestPanel.StartAsync(time: new FixedClock(now));

        var usage = (await panel.Provider.GetUsageAsync(
            new PanelAccountContext(panel.Server, TestPanel.Service("alice")), default)).Usage!;

        // Sizes are in bytes at 1_048_576 per megabyte: 126_353_408 is 120.5 MB used of
        // 1_073_741_824, which is 1024 MB. The other pair is 300 MB used of 10240 MB.
        Assert.Equal(new PanelUsage(126_353_408, 1_073_741_824, 314_572_800, 10_737_418_240, now)
        {
            MailboxesUsed = 2, MailboxesLimit = 10, DatabasesUsed = 1, DatabasesLimit = 2, DomainsUsed = 1, DomainsLimit = 1,
        }, usage);
    }

    [Fact]
    public async Task GetLoginDetails_ReadsTheAccountsDomainAndAddress()
    {
        await using var panel = await TestPanel.StartAsync();

        var details = await panel.Provider.GetLoginDetailsAsync(
            new PanelAccountContext(panel.Server, TestPanel.Service("alice")), default);

        Assert.Equal(new PanelLoginDetails("alice", null, "alice.example", "127.0.0.1", panel.Server.Url + "/"),
            details.Value);
    }

    [Fact]
    public async Task ListPackages_ReadsEachPackagesFigures()
    {
        await using var panel = await TestPanel.StartAsync();

        var packages = (await panel.Provider.ListPackagesAsync(new PanelListPackagesContext(panel.Server), default)).Value;

        // Figures are in bytes or counts, and null where the panel gives no number, as
        // MegabytesAndCounts shows for "unlimited". For example, pro's 5_369_233_408 bytes is
        // 5120.5 MB.
        Assert.Equal([
            new PanelPackageDetails("basic", 1_073_741_824, 10_737_418_240, null, 10, 2, 1),
            new PanelPackageDetails("pro", 5_369_233_408, null, null, null, 10, 5),
        ], packages);
    }

    [Fact]
    public async Task TestConnection_CountsTheUsers()
    {
        await using var panel = await TestPanel.StartAsync();

        // Connected is expected with a null first value and a count of 2 users.
        Assert.Equal(PanelConnectionTestResult.Connected(null, 2),
            await panel.Provider.TestConnectionAsync(new PanelTestConnectionContext(panel.Server), default));
    }

    /// <summary>
    /// No password gives NotConfigured, an ftp address gives Unreachable, and a wrong administrator
    /// password gives CredentialsRejected. A valid sign-in as alice, who is not the administrator,
    /// gives Failed. An empty url keeps the panel's own address.
    /// </summary>
    [Theory]
    [InlineData(null, "admin", "admin-pass", PanelConnectionOutcome.NotConfigured)]
    [InlineData("ftp://127.0.0.1", "admin", "admin-pass", PanelConnectionOutcome.Unreachable)]
    [InlineData("", "admin", "wrong", PanelConnectionOutcome.CredentialsRejected)]
    [InlineData("", "alice", "alice-pass", PanelConnectionOutcome.Failed)]
    public async Task TestConnection_ReportsWhyItFailed(string? url, string username, string password,
        PanelConnectionOutcome outcome)
    {
        await using var panel = await TestPanel.StartAsync();
        // The null case copies the server but drops the password, and RuleTests shows that a blank
        // password leaves no endpoint.
        var server = url == null
            ? panel.Server with { Password = null }
            : panel.Server with { Url = url == "" ? panel.Server.Url : url, Username = username, Password = password };

        Assert.Equal(PanelConnectionTestResult.Failed(outcome),
            await panel.Provider.TestConnectionAsync(new PanelTestConnectionContext(server), default));
    }

    [Fact]
    public async Task ListAccounts_ListsUsersWithTheirState()
    {
        await using var panel = await TestPanel.StartAsync();

        var page = await panel.Provider.ListAccountsAsync(
            new PanelListAccountsContext(panel.Server, PanelAccountLevel.User, null), default);

        // Each account is joined as name:status:package, so one comparison checks state and
        // package together.
        Assert.Equal(["alice:Active:basic", "bob:Suspended:pro"],
            page.Accounts.Select(account => $"{account.Username}:{account.Status}:{account.PackageName}"));
        // Two accounts fit on one page, so there is no next cursor.
        Assert.Null(page.NextCursor);
    }

    [Fact]
    public async Task ListAccounts_PagesAfterTheCursor()
    {
        await using var panel = await TestPanel.StartAsync();
        var client = panel.Client(panel.Server);

        // u10 to u58 add 49 users to alice and bob, 51 in all.
        for (var i = 10; i < 59; i++)
        {
            // These users are created through the client itself, only to fill the panel.
            await client.CreateUserAsync(new($"u{i}", "pw", "o@example.com", $"u{i}.example", "basic", null, false), default);
        }

        var first = await panel.Provider.ListAccountsAsync(
            new PanelListAccountsContext(panel.Server, PanelAccountLevel.User, null), default);
        // In name order the first page holds alice, bob and u10 to u57, 50 in all. Its last name,
        // u57, becomes the cursor.
        Assert.Equal((50, "u57"), (first.Accounts.Count, first.NextCursor));
        // The page after u57 holds only u58, the 51st name.
        Assert.Equal(["u58"], await NamesAsync(panel, PanelAccountLevel.User, first.NextCursor));
    }

    [Fact]
    public async Task ListResellers_ListsOnlyResellers()
    {
        await using var panel = await TestPanel.StartAsync();

        // The context asks for User level, yet the verb returns only carol, so the verb decides
        // the level.
        var page = await panel.Provider.ListResellersAsync(
            new PanelListAccountsContext(panel.Server, PanelAccountLevel.User, null), default);

        Assert.Equal(new PanelAccount("carol", "carol.example", PanelAccountStatus.Active, "pro", panel.Server.Url + "/"),
            Assert.Single(page.Accounts));
    }

    /// <summary>A clock fixed at one time.</summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        /// <inheritdoc />
        public override DateTimeOffset GetUtcNow() => now;
    }
}
