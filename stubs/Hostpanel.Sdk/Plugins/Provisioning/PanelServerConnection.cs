// Stand-in for the host panel's plugin SDK: a server's connection, its address and its transport.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>How the host reaches one panel server.</summary>
/// <param name="ServerId">The host's id of the server.</param>
/// <param name="Url">The server's address, with or without a scheme and port.</param>
/// <param name="Username">The account the plugin signs in as.</param>
/// <param name="Password">That account's password.</param>
/// <param name="ApiToken">An API key taken in the password's place.</param>
public sealed record PanelServerConnection(string ServerId, string? Url, string? Username, string? Password,
    string? ApiToken);

/// <summary>Reads a server's base address.</summary>
public static class PanelServerAddress
{
    /// <summary>
    /// The server's base address: https when the URL names no scheme, <paramref name="defaultPort"/> when it names
    /// no port.
    /// </summary>
    /// <exception cref="ArgumentException">The URL is missing, or not an http or https address.</exception>
    public static Uri BaseUri(PanelServerConnection server, int defaultPort)
    {
        var url = server.Url?.Trim();

        if (string.IsNullOrEmpty(url))
            throw new ArgumentException("The server names no URL.", nameof(server));

        if (!url.Contains("://", StringComparison.Ordinal))
            url = "https://" + url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("The server's URL is not an http or https address.", nameof(server));

        // The scheme's own port counts as named only when the URL spells it out.
        var namesPort = !uri.IsDefaultPort
            || url.Contains($"{uri.Authority}:{uri.Port}", StringComparison.OrdinalIgnoreCase);

        return namesPort ? uri : new UriBuilder(uri) { Port = defaultPort }.Uri;
    }
}

/// <summary>Hands a plugin the HTTP client for a server; the host implements it.</summary>
public interface IPanelTransport
{
    /// <summary>The HTTP client to reach <paramref name="server"/> with.</summary>
    HttpClient CreateClient(PanelServerConnection server);
}
