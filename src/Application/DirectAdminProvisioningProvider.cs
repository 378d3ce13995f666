using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Application;

/// <summary>
/// The DirectAdmin provisioning plugin — it creates, suspends, re-packages, re-passwords and removes
/// DirectAdmin accounts and resellers, and reads their usage, login details, packages and lists.
/// </summary>
/// <remarks>
/// <para>
/// <b>Panels.</b> It registers a <see cref="ProvisioningProviderBase"/> plus all five panel planes
/// (<see cref="IProvisioningPanelPlugin"/>, <see cref="IProvisioningPanelLoginPlugin"/>,
/// <see cref="IProvisioningPanelPackagesPlugin"/>, <see cref="IProvisioningPanelAccountRulesPlugin"/>
/// and <see cref="IProvisioningPanelResellerPlugin"/>).
/// </para>
/// <para>
/// <b>The missing account.</b> A refused single-account read for a name that is on neither of the
/// panel's lists (users and resellers) is a missing account (<see cref="DirectAdminLookup"/>).
/// Terminating such an account counts as already done; the other single-account verbs answer
/// not found. A transport failure says nothing about an account and stays a refusal.
/// </para>
/// <para>
/// <b>Connection test.</b> <see cref="TestConnectionAsync"/> signs in and then lists the accounts on
/// the panel, so an account that may sign in but not list is reported as a failure.
/// </para>
/// <para>
/// <b>Bounded reads.</b> <c>ListAccountsAsync</c> cuts the panel's list at
/// <see cref="AccountsPerPage"/>, reading a window one longer than a page so a full page knows
/// whether a cursor is worth returning.
/// </para>
/// <para>
/// <b>Suspension.</b> Read first and written only when it is not where the verb asks for, so a verb
/// run twice changes nothing.
/// </para>
/// <para>
/// <b>Secrets</b> (password, login link) are never logged — only the service id, the server id and
/// the kind of failure.
/// </para>
/// </remarks>
public sealed class DirectAdminProvisioningProvider : ProvisioningProviderBase,
    IProvisioningPanelLoginPlugin,
    IProvisioningPanelPlugin,
    IProvisioningPlugin,
    IProvisioningPanelPackagesPlugin,
    IProvisioningPanelAccountRulesPlugin,
    IProvisioningPanelResellerPlugin
{
    /// <summary>The plugin id used in configuration and in the runner's provider list.</summary>
    public const string PluginId = "directadmin";

    /// <summary>
    /// The most accounts one page of the list returns. The panel's list carries no cursor, so the
    /// page is cut here.
    /// </summary>
    public const int AccountsPerPage = 50;
    /// <summary>
    /// This transport supplies the HTTP client for each server.
    /// </summary>
    private readonly IPanelTransport _transport;
    /// <summary>
    /// This clock stamps usage reads and is also passed to the HTTP helper. The public constructor
    /// uses the system clock.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>Creates the provider, its transport and the clock from the ambient host services.</summary>
    public DirectAdminProvisioningProvider(IConfiguration configuration,
        ILogger<DirectAdminProvisioningProvider> logger, IPanelTransport transport)
        : this(configuration, logger, transport, TimeProvider.System)
    {
    }

    /// <summary>Test seam: lets a caller supply the transport and the clock.</summary>
    internal DirectAdminProvisioningProvider(IConfiguration configuration,
        ILogger<DirectAdminProvisioningProvider> logger, IPanelTransport transport, TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
    }

    /// <inheritdoc />
    public Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct)
        => CreateAsync(context, context.Level == PanelAccountLevel.Reseller, ct);

    /// <inheritdoc />
    public Task<PanelCreateResult> CreateResellerAsync(PanelCreateAccountContext context, CancellationToken ct)
        => CreateAsync(context, reseller: true, ct);

    /// <inheritdoc />
    public Task<PanelAccountNamesCheck> CheckAccountNamesAsync(PanelAccountNamesContext context, CancellationToken ct)
    {
        // A name that was not proposed counts as valid. Only names actually given are checked.
        var usernameValid = context.Username == null || DirectAdminUsernames.IsValid(context.Username);
        var domainValid = context.DomainName == null || DirectAdminDomains.IsValid(context.DomainName);

        // The check is local and sends nothing to the panel.
        return Task.FromResult(new PanelAccountNamesCheck(usernameValid, domainValid));
    }

    /// <summary>Creates the account as a user or as a reseller, with its package and its resources.</summary>
    private async Task<PanelCreateResult> CreateAsync(PanelCreateAccountContext context, bool reseller,
        CancellationToken ct)
    {
        var username = context.Username;

        // The name and the domain are both checked before any request, so an invalid proposal
        // never reaches the panel.
        if (!DirectAdminUsernames.IsValid(username))
            return PanelCreateResult.Refused(PanelRefusalReason.InvalidAccountName);

        if (!DirectAdminDomains.IsValid(context.DomainName))
            return PanelCreateResult.Refused(PanelRefusalReason.InvalidDomain);

        // A product option that is not an address is reported as ServerError, the same reason a
        // missing e-mail gets below.
        if (!DirectAdminProductOptions.TryReadAddress(context.ProductOptions, out var address))
        {
            Logger.LogWarning(
                "DirectAdmin create for service {ServiceId} was refused before any request: the ip product option is not an address.",
                context.Service.ServiceId);

            return PanelCreateResult.Refused(PanelRefusalReason.ServerError);
        }

        // The client's address goes with the account, so a client without one is refused before any
        // request.
        var email = context.Client.Email;

        if (string.IsNullOrWhiteSpace(email))
        {
            Logger.LogWarning(
                "DirectAdmin create for service {ServiceId} was refused before any request: the client has no e-mail address.",
                context.Service.ServiceId);

            return PanelCreateResult.Refused(PanelRefusalReason.ServerError);
        }

        var api = ApiFor(context.Server);

        // No request has been made yet, so nothing on the panel has changed.
        if (api == null)
            return PanelCreateResult.Refused(PanelRefusalReason.ConnectionFailed);

        // What is already on the panel decides the answer: an account of the asked-for kind is handed
        // back as it stands, and a name held by another kind of account is refused.
        var existing = await ListedKindAsync(api, username, ct);

        if (existing.Refusal != null)
            return PanelCreateResult.Refused(existing.Refusal.Value);

        var wanted = reseller ? DirectAdminAccountKind.Reseller : DirectAdminAccountKind.User;

        // An existing account of the same kind is returned without checking the package, so a
        // create repeated with another package does not move it.
        if (existing.Kind != DirectAdminAccountKind.None)
            return await ExistingAccountAsync(api, username, existing.Kind, wanted, ct);

        // The packages are read first, so a package the server does not have is refused before the
        // create is sent.
        var packages = await api.ListPackagesAsync(ct);

        if (packages.Refusal != null)
            return PanelCreateResult.Refused(packages.Refusal.Value);

        // Package names are compared ordinally, so they must match the panel's case exactly.
        if (!packages.Value.Contains(context.Package.Name, StringComparer.Ordinal))
            return PanelCreateResult.Refused(PanelRefusalReason.PackageNotFound);

        // The password goes only into the request and is never logged.
        var created = await api.CreateUserAsync(new DirectAdminNewUser(username, context.Password, email,
            context.DomainName, context.Package.Name, address, reseller), ct);

        if (created.Refusal == null)
        {
            Logger.LogInformation("DirectAdmin account created for service {ServiceId} on server {ServerId}.",
                context.Service.ServiceId, context.Server.ServerId);

            // The username handed back is the one asked for, not one read back from the panel.
            return PanelCreateResult.Created(username, api.ControlPanelUrl);
        }

        // A refused create is checked against the panel again: an account that now holds the name is
        // handled as one that was already there, and otherwise the create's own refusal stands.
        var accountAfter = await ListedKindAsync(api, username, ct);

        // A re-list that fails, or that still finds no account, leaves the create's own refusal in
        // place.
        if (accountAfter.Refusal == null && accountAfter.Kind != DirectAdminAccountKind.None)
            return await ExistingAccountAsync(api, username, accountAfter.Kind, wanted, ct);

        Logger.LogWarning("DirectAdmin refused to create the account of service {ServiceId} ({Reason}).",
            context.Service.ServiceId, created.Refusal);

        return PanelCreateResult.Refused(created.Refusal.Value);
    }

    /// <inheritdoc />
    public Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct)
        => SetSuspendedAsync(context.Server, context.Service, suspended: true, ct);

    /// <inheritdoc />
    public Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct)
        => SetSuspendedAsync(context.Server, context.Service, suspended: false, ct);

    /// <inheritdoc />
    public async Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct)
    {
        // ProvisioningRef is the panel username saved when the account was created.
        var username = context.Service.ProvisioningRef;

        // Nothing was ever created, so there is nothing to remove — and the panel is not consulted,
        // because it may be the thing that has gone.
        if (username == null)
            return PanelActionResult.AlreadyDone();

        var api = ApiFor(context.Server);

        if (api == null)
            return PanelActionResult.Refused(PanelRefusalReason.ConnectionFailed);

        var lookup = await LocateAsync(api, username, ct);

        // A refusal with no reason recorded is reported as ServerError.
        if (lookup.Presence == DirectAdminAccountPresence.Refused)
            return PanelActionResult.Refused(lookup.Reason ?? PanelRefusalReason.ServerError);

        if (lookup.Presence == DirectAdminAccountPresence.Absent)
            return PanelActionResult.AlreadyDone();

        // The delete is sent only once the lookup has found the account on the panel.
        var deleted = await api.DeleteUserAsync(username, ct);

        if (deleted.Refusal == null)
        {
            Logger.LogInformation("DirectAdmin account of service {ServiceId} terminated.", context.Service.ServiceId);

            return PanelActionResult.Done();
        }

        // A delete the panel refuses for an account that is no longer there counts as done; any other
        // refusal is one the service must be able to retry.
        var existsNow = await LocateAsync(api, username, ct);

        // If the re-check is itself refused, or it finds the account still there, the delete's
        // refusal is returned so the service can retry.
        return existsNow.Presence == DirectAdminAccountPresence.Absent
            ? PanelActionResult.AlreadyDone()
            : PanelActionResult.Refused(deleted.Refusal.Value);
    }

    /// <inheritdoc />
    public Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, PanelActionResult.Refused, PanelActionResult.NotFound(),
            async (api, username, current) =>
            {
                // Read first: a move already in effect writes nothing.
                if (string.Equals(current.PackageName, context.Package.Name, StringComparison.Ordinal))
                    return PanelActionResult.AlreadyDone();

                // The package must exist on the server before the move is written, the same rule a
                // create follows.
                var packages = await api.ListPackagesAsync(ct);

                if (packages.Refusal != null)
                    return PanelActionResult.Refused(packages.Refusal.Value);

                // Ordinal comparison, as in the create.
                if (!packages.Value.Contains(context.Package.Name, StringComparer.Ordinal))
                    return PanelActionResult.Refused(PanelRefusalReason.PackageNotFound);

                // This is reached only when the account is on another package and the target
                // package exists.
                return ToActionResult(await api.ChangePackageAsync(username, context.Package.Name, ct));
            }, ct);

    /// <inheritdoc />
    public Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, PanelActionResult.Refused, PanelActionResult.NotFound(),
            async (api, username, _) =>
            {
                // The password is never logged.
                return ToActionResult(await api.ChangePasswordAsync(username, context.NewPassword, ct));
            }, ct);

    /// <inheritdoc />
    public Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, PanelSsoResult.Refused, PanelSsoResult.NotFound(),
            async (api, username, _) =>
            {
                // A target path the panel does not accept is dropped before the request goes out.
                var path = DirectAdminPaths.IsAccepted(context.TargetPath) ? context.TargetPath : null;
                // A null path asks for a link with no target path.
                var link = await api.CreateLoginUrlAsync(username, path, ct);

                return link.Refusal != null
                    ? PanelSsoResult.Refused(link.Refusal.Value)

                    // The link is a credential while it is valid: it is never logged.
                    : PanelSsoResult.Issued(link.Value);
            }, ct);

    /// <inheritdoc />
    public Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service, PanelUsageResult.Refused, PanelUsageResult.NotFound(),
            async (api, username, user) =>
            {
                // The account's usage and its limits are two reads of one account, taken together.
                var figures = await api.GetUsageAsync(username, ct);

                if (figures.Refusal != null)
                    return PanelUsageResult.Refused(figures.Refusal.Value);

                // The limits come from the record the lookup already read, and only the usage
                // figures need a new request. The time stamp comes from the injected clock, so a
                // test can fix it.
                return PanelUsageResult.Read(new PanelUsage(
                    figures.Value.DiskBytes, user.Limits.DiskBytes,
                    figures.Value.BandwidthBytes, user.Limits.BandwidthBytes,
                    _time.GetUtcNow())
                {
                    MailboxesUsed = figures.Value.Mailboxes, MailboxesLimit = user.Limits.Mailboxes,
                    DatabasesUsed = figures.Value.Databases, DatabasesLimit = user.Limits.Databases,
                    DomainsUsed = figures.Value.Domains, DomainsLimit = user.Limits.Domains
                });
            }, ct);

    /// <inheritdoc />
    public Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(PanelAccountContext context,
        CancellationToken ct)
        => OnAccountAsync(context.Server, context.Service,
            ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused,
            ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound(),
            (api, username, user) => Task.FromResult(ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(new PanelLoginDetails(
                Username: username,
                Email: null,
                Domain: user.Domain,
                IpAddress: user.IpAddress,
                ControlPanelUrl: api.ControlPanelUrl))), ct);

    /// <inheritdoc />
    public async Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(
        PanelListPackagesContext context, CancellationToken ct)
    {
        var api = ApiFor(context.Server);

        if (api == null)
            return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(
                PanelRefusalReason.ConnectionFailed);

        var names = await api.ListPackagesAsync(ct);

        if (names.Refusal != null)
            return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(names.Refusal.Value);

        // The capacity is the number of package names, since every one of them is either added or
        // ends the read.
        var packages = new List<PanelPackageDetails>(names.Value.Count);

        foreach (var name in names.Value)
        {
            // There is one request per package. A refusal for any single package fails the whole
            // list, and no partial list is returned.
            var figures = await api.GetPackageAsync(name, ct);

            if (figures.Refusal != null)
                return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(figures.Refusal.Value);

            packages.Add(new PanelPackageDetails(name, figures.Value.DiskBytes, figures.Value.BandwidthBytes,
                null, figures.Value.Mailboxes, figures.Value.Databases, figures.Value.Domains));
        }

        return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Done(packages);
    }

    /// <inheritdoc />
    public async Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context,
        CancellationToken ct)
    {
        var api = ApiFor(context.Server);

        // When the server has credentials but no endpoint can be built, the result is Unreachable.
        // Without credentials it is NotConfigured.
        if (api == null)
        {
            // A missing URL and missing credentials are both a connection that was never tried.
            return PanelConnectionTestResult.Failed(
                DirectAdminEndpoint.HasCredentials(context.Server) ? PanelConnectionOutcome.Unreachable
                    : PanelConnectionOutcome.NotConfigured);
        }

        try
        {
            // Signing in alone cannot tell an account that may list the panel's accounts apart from one
            // that may not, so the test lists the accounts too.
            if (!await api.CheckLoginAsync(ct))
                return PanelConnectionTestResult.Failed(PanelConnectionOutcome.CredentialsRejected);

            // The count of users read here is what a successful test reports.
            var users = await api.ListUsersAsync(ct);

            if (users.Refusal == null)
                return PanelConnectionTestResult.Connected(null, users.Value.Count);

            // Once sign-in has succeeded, a list refused as ConnectionFailed is reported as
            // rejected credentials. Any other refusal is a general failure.
            return PanelConnectionTestResult.Failed(users.Refusal == PanelRefusalReason.ConnectionFailed
                ? PanelConnectionOutcome.CredentialsRejected
                : PanelConnectionOutcome.Failed);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Only the exception's type name is logged, never its message. When the token is
            // cancelled, the filter lets the exception escape instead of reporting a failure.
            Logger.LogWarning("DirectAdmin connection test failed for server {ServerId} ({ErrorType}).",
                context.Server.ServerId, ex.GetType().Name);

            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Failed);
        }
    }

    /// <inheritdoc />
    public Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct)
        => ListPageAsync(context, resellers: context.Level == PanelAccountLevel.Reseller, ct);

    /// <inheritdoc />
    public Task<PanelAccountListResult> ListResellersAsync(PanelListAccountsContext context, CancellationToken ct)
        => ListPageAsync(context, resellers: true, ct);

    /// <summary>Lists one page of users or resellers, after the context's cursor.</summary>
    private async Task<PanelAccountListResult> ListPageAsync(PanelListAccountsContext context, bool resellers,
        CancellationToken ct)
    {
        var api = ApiFor(context.Server);

        if (api == null)
            return PanelAccountListResult.Refused(PanelRefusalReason.ConnectionFailed);

        var names = resellers ? await api.ListResellersAsync(ct) : await api.ListUsersAsync(ct);

        if (names.Refusal != null)
            return PanelAccountListResult.Refused(names.Refusal.Value);

        // The read carries no cursor, so the page is cut from the whole list: only names after the
        // cursor, in ordinal order, and a window one longer than a page, so a full page says whether
        // another page follows.
        var window = names.Value
            .Where(username => context.Cursor == null || string.CompareOrdinal(username, context.Cursor) > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(username => username, StringComparer.Ordinal)
            .Take(AccountsPerPage + 1)
            .ToList();

        // The extra name in the window is never returned. It only tells whether another page
        // follows.
        var page = window.Take(AccountsPerPage).ToList();
        // The capacity is one page; skipped names can only make the list shorter.
        var accounts = new List<PanelAccount>(page.Count);

        foreach (var username in page)
        {
            // An account removed between the two reads is skipped.
            var lookup = await LocateAsync(api, username, ct);

            // A skipped name leaves the page shorter than AccountsPerPage while the cursor still
            // points past it.
            if (lookup.Presence == DirectAdminAccountPresence.Absent)
                continue;

            // Any lookup that is neither present nor absent refuses the whole page, so a caller
            // never gets a page with a gap it cannot see.
            if (lookup.User is not { } account)
                return PanelAccountListResult.Refused(lookup.Reason ?? PanelRefusalReason.ServerError);

            // Only two states are reported, so any account that is not suspended is listed as
            // active.
            var status = account.Suspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active;
            accounts.Add(new PanelAccount(username, account.Domain, status, account.PackageName, api.ControlPanelUrl));
        }

        // The cursor is the last name on this page, and it is set only when the window held more
        // than a page. Example: 120 names and no cursor give a window of 51 and a page of 50, and
        // the cursor is the 50th name. The next call keeps only names ordinally after it. Accounts
        // skipped in the loop do not move the cursor, because it comes from the names and not from
        // the accounts read.
        var nextCursor = window.Count > AccountsPerPage ? page[^1] : null;

        return PanelAccountListResult.Page(accounts, nextCursor);
    }

    /// <summary>Turns a panel write's result into the verb's outcome.</summary>
    private static PanelActionResult ToActionResult(DirectAdminResult result)
        => result.Refusal == null
            ? PanelActionResult.Done()
            : PanelActionResult.Refused(result.Refusal.Value);

    /// <summary>
    /// Creates the API client for one server, or null when the server names no usable endpoint.
    /// </summary>
    private IDirectAdminApi? ApiFor(PanelServerConnection server)
    {
        // A null endpoint means the server names no usable endpoint, and every caller turns that
        // into a refusal before any request.
        var endpoint = DirectAdminEndpoint.TryCreate(server);

        return endpoint == null
            ? null
            : new DirectAdminApiClient(_transport.CreateClient(server), endpoint, new PluginHttp(_time), Logger);
    }

    /// <summary>
    /// Decides what a create that found the account already on the panel is worth: the same kind of
    /// account is handed back with the details it carries, and a name another kind of account holds
    /// is refused.
    /// </summary>
    private static async Task<PanelCreateResult> ExistingAccountAsync(IDirectAdminApi api, string username,
        DirectAdminAccountKind held, DirectAdminAccountKind wanted, CancellationToken ct)
    {
        // Example: creating a user under a name the panel holds as a reseller is refused here and
        // not handed back.
        if (held != wanted)
            return PanelCreateResult.Refused(PanelRefusalReason.ServerError);

        var details = await api.GetUserAsync(username, ct);

        // A failed re-read does not turn an existing account into a refusal: the account is there,
        // and only its domain is left out.
        var domain = details.Refusal == null ? details.Value.Domain : null;

        return PanelCreateResult.AlreadyExists(username, domain, api.ControlPanelUrl);
    }

    /// <summary>
    /// Tells apart an account that is not on the panel from one the panel will not say anything about.
    /// </summary>
    private static async Task<DirectAdminLookup> LocateAsync(IDirectAdminApi api, string? username, CancellationToken ct)
    {
        // A blank name is absent without a request. Terminate therefore treats a whitespace-only
        // ProvisioningRef as already removed.
        if (string.IsNullOrWhiteSpace(username))
            return DirectAdminLookup.Absent;

        var fetched = await api.GetUserAsync(username, ct);

        if (fetched.Refusal == null)
            return DirectAdminLookup.Present(fetched.Value);

        // A transport failure says nothing about the account, so the caller's retry keeps its meaning.
        if (fetched.Refusal == PanelRefusalReason.ConnectionFailed)
            return DirectAdminLookup.Refused(fetched.Refusal.Value);

        // Any other refusal is checked against the panel's lists: only a name on neither is absent.
        var kind = await ListedKindAsync(api, username, ct);

        if (kind.Refusal != null)
            return DirectAdminLookup.Refused(kind.Refusal.Value);

        // The name is on a list but its record was refused, so the account exists and the record's
        // own refusal stands.
        return kind.Kind != DirectAdminAccountKind.None ? DirectAdminLookup.Refused(fetched.Refusal.Value)
            : DirectAdminLookup.Absent;
    }

    /// <summary>
    /// What the panel holds the name as: <see cref="DirectAdminAccountKind.User"/> or
    /// <see cref="DirectAdminAccountKind.Reseller"/>, or <see cref="DirectAdminAccountKind.None"/> for
    /// a name the panel holds as neither — told by the panel's own list of each kind.
    /// </summary>
    private static async Task<(DirectAdminAccountKind Kind, PanelRefusalReason? Refusal)> ListedKindAsync(
        IDirectAdminApi api, string username, CancellationToken ct)
    {
        var users = await api.ListUsersAsync(ct);

        // A refused users list returns None together with the refusal. Callers must test Refusal
        // before trusting Kind.
        if (users.Refusal != null)
            return (DirectAdminAccountKind.None, users.Refusal);

        // The resellers' list decides first; when it cannot be read, the users' list alone answers.
        var resellers = await api.ListResellersAsync(ct);

        // A name on both lists counts as a reseller.
        if (resellers.Refusal == null && resellers.Value.Contains(username, StringComparer.Ordinal))
            return (DirectAdminAccountKind.Reseller, null);

        return (users.Value.Contains(username, StringComparer.Ordinal)
            ? DirectAdminAccountKind.User : DirectAdminAccountKind.None, null);
    }

    /// <summary>
    /// The single-account path every suspension, package, password, usage, login and single sign-on
    /// verb shares: the endpoint is checked first, the panel's record is opened from the service's own
    /// username, and a missing account is the verb's <paramref name="whenAbsent"/> answer.
    /// </summary>
    private async Task<TResult> OnAccountAsync<TResult>(PanelServerConnection server, PanelService service,
        Func<PanelRefusalReason, TResult> refused, TResult whenAbsent,
        Func<IDirectAdminApi, string, DirectAdminUser, Task<TResult>> act, CancellationToken ct)
    {
        var api = ApiFor(server);

        if (api == null)
            return refused(PanelRefusalReason.ConnectionFailed);

        // A null or blank ProvisioningRef is absent without any panel request. Because ApiFor is
        // checked first, an unusable endpoint still answers ConnectionFailed rather than not
        // found.
        var lookup = await LocateAsync(api, service.ProvisioningRef, ct);

        if (lookup.Presence == DirectAdminAccountPresence.Refused)
            return refused(lookup.Reason ?? PanelRefusalReason.ServerError);

        // Both checks are needed: the lookup carries a user only when it is present, and the
        // username must be the same non-null reference the lookup used.
        if (lookup.User is not { } user || service.ProvisioningRef is not { } username)
            return whenAbsent;

        return await act(api, username, user);
    }

    /// <summary>
    /// Suspends or unsuspends the account — read first and written only when it is not where the verb
    /// asks for, so a verb run twice changes nothing.
    /// </summary>
    private Task<PanelActionResult> SetSuspendedAsync(PanelServerConnection server, PanelService service,
        bool suspended, CancellationToken ct)
        => OnAccountAsync(server, service, PanelActionResult.Refused, PanelActionResult.NotFound(),
            async (api, username, current) =>
            {
                // Example: suspending an account that is already suspended returns AlreadyDone and
                // writes nothing.
                if (current.Suspended == suspended)
                    return PanelActionResult.AlreadyDone();

                var changed = await api.SetSuspendedAsync(username, suspended, ct);

                if (changed.Refusal == null)
                    return PanelActionResult.Done();

                // A refused write is re-checked against the panel: an account already in the asked-for
                // state counts as done.
                var recheck = await api.GetUserAsync(username, ct);

                // If the re-read is refused, or the account is still in the other state, the
                // write's own refusal is returned.
                return recheck.Refusal == null && recheck.Value.Suspended == suspended
                    ? PanelActionResult.AlreadyDone() : ToActionResult(changed);
            }, ct);
}
