// Stand-in for the host panel's plugin SDK: the HTTP helper, doing its real work.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Sends a plugin's requests under a deadline and reads their answers under a size limit.</summary>
public sealed class PluginHttp
{
    /// <summary>The clock the deadlines run on.</summary>
    private readonly TimeProvider _time;

    /// <summary>Creates the helper on the given clock.</summary>
    public PluginHttp(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>Sends the request and returns once the answer's headers have arrived.</summary>
    /// <exception cref="PluginHttpException">No connection was made, or the deadline passed.</exception>
    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout,
        CancellationToken ct)
        => WithinAsync(timeout, ct, token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>Throws when the answer came from another scheme, host or port than <paramref name="expected"/>.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        var final = response.RequestMessage?.RequestUri;

        if (final != null && Uri.Compare(final, expected, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
            throw new PluginHttpException(PluginHttpFault.WrongHost);
    }

    /// <summary>Reads the whole body, refusing one longer than <paramref name="maxBytes"/>.</summary>
    /// <exception cref="PluginHttpException">The body is too large, the connection dropped or the deadline passed.</exception>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout,
        CancellationToken ct)
        => WithinAsync(timeout, ct, async token =>
        {
            // A declared length over the limit is refused before anything is read.
            if (response.Content.Headers.ContentLength > maxBytes)
                throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;

            // The body is counted as it arrives, so an undeclared length is bounded too.
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                if (body.Length + read > maxBytes)
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);

                body.Write(chunk, 0, read);
            }

            return body.ToArray();
        });

    /// <summary>
    /// Runs the work under a deadline: a passed deadline and a failed connection become faults, while the
    /// caller's own cancellation still throws <see cref="OperationCanceledException"/>.
    /// </summary>
    private async Task<T> WithinAsync<T>(TimeSpan timeout, CancellationToken ct, Func<CancellationToken, Task<T>> work)
    {
        using var deadline = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);

        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.ConnectionFailed);
        }
    }
}

/// <summary>Raised when an HTTP exchange gave no readable answer.</summary>
public sealed class PluginHttpException : Exception
{
    /// <summary>Creates the exception for one fault.</summary>
    public PluginHttpException(PluginHttpFault fault)
        : base($"The HTTP exchange failed: {fault}.")
    {
        Fault = fault;
    }

    /// <summary>Why no answer was readable.</summary>
    public PluginHttpFault Fault { get; }
}
