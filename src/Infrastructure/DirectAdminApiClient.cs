using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;

/// <summary>HttpClient adapter for the DirectAdmin API method surface.</summary>
/// <remarks>
/// Reads carry their parameters in the query string and writes in a form-encoded body;
/// answers are requested as JSON. A failing answer is mapped through the documented
/// refusals. Transport and protocol problems are infrastructure faults and surface as
/// exceptions the application layer translates.
/// </remarks>
internal sealed class DirectAdminApiClient : IDirectAdminApi
{
    /// <summary>Ceiling bound on how long any request phase may take.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Raw entropy per provisioned sign-in key, written as lowercase hex.</summary>
    private const int KeyBytes = 24;

    /// <summary>Raw entropy per key label, written as lowercase hex.</summary>
    private const int KeyNameBytes = 12;

    /// <summary>Prefix that distinguishes the plugin's own keys from operator-made ones.</summary>
    private const string KeyNamePrefix = "hp-sso-";

    /// <summary>Media type requested from the panel.</summary>
    private const string JsonMediaType = "application/json";

    /// <summary>Hard ceiling on a buffered answer body.</summary>
    private const int MaxBodyBytes = 8 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly DirectAdminEndpoint _endpoint;
    private readonly ILogger _logger;

    public DirectAdminApiClient(HttpClient http, DirectAdminEndpoint endpoint, PluginHttp pluginHttp, ILogger logger)
    {
        _http = http;
        _pluginHttp = pluginHttp;
        _endpoint = endpoint;
        _logger = logger;
    }

    /// <inheritdoc />
    public string ControlPanelUrl => _endpoint.BaseAddress.ToString();

    /// <inheritdoc />
    public async Task<bool> CheckLoginAsync(CancellationToken ct)
    {
        // Returns false for a credential refusal or a failed reply. A transport fault or an
        // unexpected HTTP status still throws rather than returning false.
        var outcome = await SendAsync(new DirectAdminCall(HttpMethod.Get, "CMD_API_LOGIN_TEST", [], [], ActAs: null), ct);
        return outcome.Refusal is null && !outcome.Value.Failed;
    }

    /// <inheritdoc />
    public Task<DirectAdminResult<IReadOnlyList<string>>> ListUsersAsync(CancellationToken ct)
        => QueryAsync(new DirectAdminCall(HttpMethod.Get, "CMD_API_SHOW_USERS", [], [], ActAs: null), r => r.List, ct);

    /// <inheritdoc />
    public Task<DirectAdminResult<IReadOnlyList<string>>> ListResellersAsync(CancellationToken ct)
        => QueryAsync(new DirectAdminCall(HttpMethod.Get, "CMD_API_SHOW_RESELLERS", [], [], ActAs: null), r => r.List, ct);

    /// <inheritdoc />
    public Task<DirectAdminResult<IReadOnlyList<string>>> ListPackagesAsync(CancellationToken ct)
        => QueryAsync(new DirectAdminCall(HttpMethod.Get, "CMD_API_PACKAGES_USER", [], [], ActAs: null), r => r.List, ct);

    /// <inheritdoc />
    public Task<DirectAdminResult<DirectAdminUser>> GetUserAsync(string username, CancellationToken ct)
    {
        var call = new DirectAdminCall(
            HttpMethod.Get,
            "CMD_API_SHOW_USER_CONFIG",
            [Pair("user", username)],
            [username],
            ActAs: null);

        // Suspended is true only for the exact value "yes". A missing field or any other spelling
        // reads as not suspended.
        return QueryAsync(
            call,
            r => new DirectAdminUser(
                Domain: r.Field("domain"),
                PackageName: r.Field("package"),
                Suspended: r.Field("suspended") == "yes",
                IpAddress: r.Field("ip"),
                Limits: ReadFigures(r)),
            ct);
    }

    /// <inheritdoc />
    public Task<DirectAdminResult<DirectAdminFigures>> GetPackageAsync(string packageName, CancellationToken ct)
    {
        // Uses the same command as ListPackagesAsync. Only the added package parameter turns the
        // list into one package's figures.
        var call = new DirectAdminCall(
            HttpMethod.Get,
            "CMD_API_PACKAGES_USER",
            [Pair("package", packageName)],
            [packageName],
            ActAs: null);

        return QueryAsync(call, ReadFigures, ct);
    }

    /// <inheritdoc />
    public Task<DirectAdminResult<DirectAdminFigures>> GetUsageAsync(string username, CancellationToken ct)
    {
        var call = new DirectAdminCall(
            HttpMethod.Get,
            "CMD_API_SHOW_USER_USAGE",
            [Pair("user", username)],
            [username],
            ActAs: null);

        return QueryAsync(call, ReadFigures, ct);
    }

    /// <inheritdoc />
    public Task<DirectAdminResult> CreateUserAsync(DirectAdminNewUser user, CancellationToken ct)
    {
        // A reseller always gets ip=assign. An ordinary user gets the supplied address, or assign
        // when none is given.
        var command = user.IsReseller ? "CMD_API_ACCOUNT_RESELLER" : "CMD_API_ACCOUNT_USER";

        // The last list (username, email, password, domain, package) is handed to Classify as the
        // caller-supplied inputs when the panel refuses. The password is sent twice as passwd and
        // passwd2.
        return CommandAsync(
            new DirectAdminCall(
                HttpMethod.Post,
                command,
                [
                    Pair("action", "create"),
                    Pair("add", "Submit"),
                    Pair("username", user.Username),
                    Pair("email", user.Email),
                    Pair("passwd", user.Password),
                    Pair("passwd2", user.Password),
                    Pair("domain", user.Domain),
                    Pair("package", user.PackageName),
                    Pair("ip", user.IsReseller ? "assign" : user.IpAddress ?? "assign"),
                    Pair("notify", "no"),
                ],
                [user.Username, user.Email, user.Password, user.Domain, user.PackageName],
                ActAs: null),
            ct);
    }

    /// <inheritdoc />
    public Task<DirectAdminResult> SetSuspendedAsync(string username, bool suspended, CancellationToken ct)
        => CommandAsync(
            new DirectAdminCall(
                HttpMethod.Post,
                "CMD_API_SELECT_USERS",
                [
                    Pair("location", "CMD_SELECT_USERS"),
                    Pair("suspend", suspended ? "Suspend" : "Unsuspend"),
                    Pair("select0", username),
                ],
                [username],
                ActAs: null),
            ct);

    /// <inheritdoc />
    public Task<DirectAdminResult> DeleteUserAsync(string username, CancellationToken ct)
        => CommandAsync(
            new DirectAdminCall(
                HttpMethod.Post,
                "CMD_API_SELECT_USERS",
                [
                    Pair("confirmed", "Confirm"),
                    Pair("delete", "yes"),
                    Pair("select0", username),
                ],
                [username],
                ActAs: null),
            ct);

    /// <inheritdoc />
    public Task<DirectAdminResult> ChangePackageAsync(string username, string packageName, CancellationToken ct)
        => CommandAsync(
            new DirectAdminCall(
                HttpMethod.Post,
                "CMD_API_MODIFY_USER",
                [
                    Pair("action", "package"),
                    Pair("user", username),
                    Pair("package", packageName),
                ],
                [username, packageName],
                ActAs: null),
            ct);

    /// <inheritdoc />
    public Task<DirectAdminResult> ChangePasswordAsync(string username, string password, CancellationToken ct)
        => CommandAsync(
            new DirectAdminCall(
                HttpMethod.Post,
                "CMD_API_USER_PASSWD",
                [
                    Pair("username", username),
                    Pair("passwd", password),
                    Pair("passwd2", password),
                ],
                [username, password],
                ActAs: null),
            ct);

    // The issued URL is a credential-bearing sign-in path; no diagnostic carries it.
    /// <inheritdoc />
    public Task<DirectAdminResult<string>> CreateLoginUrlAsync(
        string username,
        string? targetPath,
        CancellationToken ct)
    {
        // 24 random bytes become 48 lowercase hex characters. The key goes out twice (key and
        // key2) as a matching confirmation pair, like passwd2.
        var key = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyBytes))
            .ToLowerInvariant();

        // 12 random bytes become 24 hex characters, so a label is "hp-sso-" plus 24 characters, 31
        // in all.
        var keyName = KeyNamePrefix
            + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyNameBytes))
                .ToLowerInvariant();

        // This is the only call here with ActAs set, so the Authorization header is built for
        // username rather than for the configured login. A null targetPath redirects to "/".
        var call = new DirectAdminCall(
            HttpMethod.Post,
            "CMD_API_LOGIN_KEYS",
            [
                Pair("action", "create"),
                Pair("type", "one_time_url"),
                Pair("keyname", keyName),
                Pair("key", key),
                Pair("key2", key),
                Pair("expiry", "5m"),
                Pair("redirect-url", targetPath ?? "/"),
            ],
            [username, keyName, key],
            ActAs: username);

        return ReadAsync(call, ReadLoginUrl, ct);
    }

    /// <summary>Builds a single name/value parameter.</summary>
    private static KeyValuePair<string, string> Pair(string name, string value)
        => new(name, value);

    /// <summary>Reads the quota, bandwidth and count limits out of a reply.</summary>
    private static DirectAdminFigures ReadFigures(DirectAdminReplyWire reply)
        => new DirectAdminFigures(
            DirectAdminMegabytes.ToBytes(reply.Field("quota")),
            DirectAdminMegabytes.ToBytes(reply.Field("bandwidth")),
            DirectAdminCounts.ToCount(reply.Field("nemails")),
            DirectAdminCounts.ToCount(reply.Field("mysql")),
            DirectAdminCounts.ToCount(reply.Field("vdomains")));

    /// <summary>
    /// A sign-in address that is missing or not a well-formed absolute HTTP or HTTPS URL
    /// is never forwarded; it is answered, with no detail, as the fixed target-unreachable
    /// refusal.
    /// </summary>
    private DirectAdminResult<string> ReadLoginUrl(DirectAdminReplyWire reply)
    {
        var raw = reply.Field("url");
        // Only an absolute http or https address passes. A relative path, a missing field or any
        // other scheme gets the same refusal, and the warning names only the command, never the
        // address.
        var isSafeAddress = Uri.TryCreate(raw, UriKind.Absolute, out var url)
            && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp);

        // Uri.TryCreate already fails on null. The separate null test lets raw be passed to Ok as
        // non-null.
        if (!isSafeAddress || raw is null)
        {
            _logger.LogWarning("DirectAdmin {Command} answered no usable sign in address.", "CMD_API_LOGIN_KEYS");
            return DirectAdminResult<string>.Refuse(PanelRefusalReason.TargetUnreachable);
        }

        return DirectAdminResult<string>.Ok(raw);
    }

    /// <summary>
    /// Dispatches a call whose success carries no further data: a failing panel answer
    /// is mapped through the documented refusals to its typed refusal; a successful one
    /// is the empty accept.
    /// </summary>
    private async Task<DirectAdminResult> CommandAsync(DirectAdminCall call, CancellationToken ct)
    {
        var outcome = await SendAsync(call, ct);

        // A refusal decided from the HTTP status wins before the reply text is examined, so
        // Classify never sees a 401 or 403.
        if (outcome.Refusal is { } refusal)
        {
            return DirectAdminResult.Refuse(refusal);
        }

        // A 2xx reply can still be marked Failed. It is then mapped through the documented
        // refusals instead of being accepted.
        return outcome.Value.Failed
            ? DirectAdminResult.Refuse(Classify(outcome.Value, call))
            : DirectAdminResult.Accept();
    }

    /// <summary>
    /// Dispatches a query-shaped call, reading its requested fields out of a successful
    /// reply with the supplied reader.
    /// </summary>
    private Task<DirectAdminResult<T>> QueryAsync<T>(
        DirectAdminCall call,
        Func<DirectAdminReplyWire, T> read,
        CancellationToken ct)
        where T : class
        => ReadAsync(call, reply => DirectAdminResult<T>.Ok(read(reply)), ct);

    /// <summary>A failing panel answer maps through the documented refusals.</summary>
    private async Task<DirectAdminResult<T>> ReadAsync<T>(
        DirectAdminCall call,
        Func<DirectAdminReplyWire, DirectAdminResult<T>> read,
        CancellationToken ct)
        where T : class
    {
        var outcome = await SendAsync(call, ct);

        if (outcome.Refusal is { } refusal)
        {
            return DirectAdminResult<T>.Refuse(refusal);
        }

        // The reader runs only on a reply that neither the status check nor the Failed flag
        // rejected.
        return outcome.Value.Failed
            ? DirectAdminResult<T>.Refuse(Classify(outcome.Value, call))
            : read(outcome.Value);
    }

    /// <summary>
    /// Maps a refusing answer through the shared documented-refusal classification, using
    /// the panel's text, its detail, and the call's caller-supplied inputs.
    /// </summary>
    private static PanelRefusalReason Classify(DirectAdminReplyWire reply, DirectAdminCall call)
        => DirectAdminRefusals.Classify(reply.Text, reply.Details, call.CallerInputs);

    /// <summary>
    /// The single place a request is built and sent. Parameters travel in the query
    /// string on a read and in the form-encoded body on a write; the content type is
    /// applied only where there is a body. The bounded buffered read and explicit timeout
    /// live in <see cref="PluginHttp"/>.
    /// </summary>
    private async Task<DirectAdminResult<DirectAdminReplyWire>> SendAsync(
        DirectAdminCall call,
        CancellationToken ct)
    {
        // json=yes always leads the query string, even on a write. Arguments join it only on a
        // GET, so passwords and sign-in keys sent by POST stay in the body and out of the request
        // URL.
        var query = new List<KeyValuePair<string, string>> { Pair("json", "yes") };

        if (call.Method == HttpMethod.Get)
        {
            query.AddRange(call.Arguments);
        }

        // Disposing the message also disposes its form content once the send completes.
        using var message = new HttpRequestMessage(call.Method, _endpoint.CommandUri(call.Command, query));
        message.Headers.Authorization = _endpoint.AuthorizationFor(call.ActAs);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        if (call.Method == HttpMethod.Post)
        {
            // Writes carry their arguments only in this form-encoded body; the content type comes
            // with it, so a GET sends no Content-Type.
            message.Content = new FormUrlEncodedContent(call.Arguments);
        }

        try
        {
            using var response = await _pluginHttp.SendAsync(_http, message, RequestTimeout, ct);

            // The final address is checked against the endpoint's host.
            PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);

            // An authorisation rejection is a fixed credential refusal; any other
            // non-success status is a fault. Both carry only the status code.
            var status = (int)response.StatusCode;

            // Both 401 and 403 come back as a refusal value rather than an exception. That is why
            // CheckLoginAsync answers false for rejected credentials instead of throwing.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden)
            {
                _logger.LogWarning(
                    "DirectAdmin {Command} was not allowed (HTTP {Status}).",
                    call.Command,
                    status);

                return DirectAdminResult<DirectAdminReplyWire>.Refuse(
                    PanelRefusalReason.CredentialNotAdmitted);
            }

            // Any other status outside 200–299, including a redirect left unfollowed, is thrown as
            // a fault carrying only the command and status code.
            if (!response.IsSuccessStatusCode)
            {
                throw new DirectAdminApiException(call.Command, status, "unexpected status");
            }

            // Buffered under the cap, so an oversized body cannot exhaust memory.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxBodyBytes, RequestTimeout, ct);
            // The body is always decoded as UTF-8, whatever charset the response declares.
            var text = System.Text.Encoding.UTF8.GetString(bytes);

            return DirectAdminResult<DirectAdminReplyWire>.Ok(DirectAdminReplyReader.Read(call.Command, status, text));
        }
        catch (PluginHttpException fault)
        {
            throw new DirectAdminApiException(call.Command, fault.Fault);
        }
    }
}
