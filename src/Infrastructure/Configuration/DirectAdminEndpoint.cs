using System.Net.Http.Headers;
using System.Text;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Configuration;

/// <summary>
/// DirectAdmin's address and the account whose commands everything runs as.
/// </summary>
/// <remarks>
/// DirectAdmin signs in with HTTP Basic — the same credentials on every request.
/// </remarks>
public sealed class DirectAdminEndpoint
{
    /// <summary>The separator a request takes between the account signing in and the account it is carried out for.</summary>
    private const char ActAsSeparator = '|';

    /// <summary>The Basic authentication scheme's name.</summary>
    private const string BasicScheme = "Basic";

    /// <summary>The password DirectAdmin asks for — or the API key it accepts in the password's place.</summary>
    private readonly string _secret;

    /// <summary>
    /// Creates the endpoint.
    /// </summary>
    /// <param name="baseAddress">Where DirectAdmin is.</param>
    /// <param name="username">The account whose commands run.</param>
    /// <param name="secret">The password DirectAdmin asks for — or the API key it accepts in the password's place.</param>
    private DirectAdminEndpoint(Uri baseAddress, string username, string secret)
    {
        // The secret stays private and ToString masks it, so logging the endpoint does not print
        // the credential.
        BaseAddress = baseAddress;
        Username = username;
        _secret = secret;
    }

    /// <summary>Where the commands go.</summary>
    public Uri BaseAddress { get; }

    /// <summary>The account whose commands run — the one DirectAdmin signs in as.</summary>
    public string Username { get; }

    /// <summary>
    /// Whether the server's connection names an account to sign in as and a credential to sign in with.
    /// </summary>
    /// <param name="server">The connection.</param>
    public static bool HasCredentials(PanelServerConnection server) =>
        !string.IsNullOrWhiteSpace(server.Username) && SecretOf(server) is not null;

    /// <summary>
    /// Where the server's connection names DirectAdmin's secret — its API key first, its password otherwise.
    /// </summary>
    /// <param name="server">The connection.</param>
    /// <returns>The secret, or <see langword="null"/> when the connection names none.</returns>
    private static string? SecretOf(PanelServerConnection server) =>
        !string.IsNullOrWhiteSpace(server.ApiToken) ? server.ApiToken
        : !string.IsNullOrWhiteSpace(server.Password) ? server.Password
        : null;

    /// <summary>
    /// Creates the endpoint the server's connection names, or nothing when the connection names no address DirectAdmin
    /// can be reached at — no account to sign in as, or no credential to sign in with.
    /// </summary>
    /// <param name="server">The connection.</param>
    public static DirectAdminEndpoint? TryCreate(PanelServerConnection server)
    {
        // An API token wins over a password when both are set, and a whitespace-only value counts
        // as absent.
        var secret = SecretOf(server);

        if (string.IsNullOrWhiteSpace(server.Username) || secret is null)
        {
            return null;
        }

        // An ArgumentException from building the address gives null, the same as missing
        // credentials. Any other exception still propagates.
        try
        {
            return new DirectAdminEndpoint(PanelServerAddress.BaseUri(server, 2222), server.Username, secret);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The URI of one command — <paramref name="command"/> carried as the path, <paramref name="query"/> as its
    /// query string, each name and value percent-encoded on its own so they cannot read into one another.
    /// </summary>
    /// <param name="command">The command's name, as DirectAdmin spells it.</param>
    /// <param name="query">The query-string's name/value pairs.</param>
    public Uri CommandUri(string command, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Each name and value is escaped on its own, so "a&b=c" is sent as "a%26b%3Dc" and cannot
        // start a new pair. An empty query gives an empty string.
        var queryString = string.Join(
            "&",
            query.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));

        // The command replaces any path the base address had, and the query replaces any query it
        // had.
        return new UriBuilder(BaseAddress) { Path = command, Query = queryString }.Uri;
    }

    /// <summary>
    /// The Basic authorization the command travels with — the account itself, or, when the command is carried out for
    /// another account, the account followed by that other one's name.
    /// </summary>
    /// <param name="actAs">The account the command is carried out for, or <see langword="null"/> for the account itself.</param>
    public AuthenticationHeaderValue AuthorizationFor(string? actAs)
    {
        // For example, with Username "admin" and actAs "alice", the header names "admin|alice" and
        // the secret still belongs to the signing-in account.
        var header = actAs is null ? Username : $"{Username}{ActAsSeparator}{actAs}";
        // UTF-8 keeps non-ASCII names and secrets intact before Base64 encoding.
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{header}:{_secret}"));

        return new AuthenticationHeaderValue(BasicScheme, credentials);
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"DirectAdminEndpoint {{ BaseAddress = {BaseAddress}, Username = {Username}, Secret = *** }}";
}
