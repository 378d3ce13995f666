/*
 * Checks how the panel's API client turns HTTP statuses and reply bodies into refusals, exceptions
 * or values. The credential case runs against a live test panel reached through panel.Client. The
 * other cases use Answering, which wires the client to an in-memory handler that gives every
 * request one fixed status and body, so they use no network. Its endpoint comes from a fixed
 * connection, and the ! asserts that TryCreate returned one.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Tests;

/// <summary>How the API client takes the panel's statuses and answers.</summary>
public sealed class ClientTests
{
    /// <summary>A client whose every request gets the given status and body.</summary>
    private static DirectAdminApiClient Answering(HttpStatusCode status, string body)
        => new(new HttpClient(new Answer(status, body)),
            DirectAdminEndpoint.TryCreate(new PanelServerConnection("s", "http://panel.test", "admin", "pw", null))!,
            new PluginHttp(TimeProvider.System), NullLogger.Instance);

    /// <summary>
    /// A wrong administrator password and alice's own valid sign-in must both become
    /// CredentialNotAdmitted, a refusal, and must not throw.
    /// </summary>
    [Theory]
    [InlineData("admin", "wrong")]
    [InlineData("alice", "alice-pass")]
    public async Task ANotAllowedStatus_IsACredentialRefusal(string username, string password)
    {
        await using var panel = await TestPanel.StartAsync();

        // The copied connection keeps the panel's address and token and replaces only the name and
        // password.
        var users = await panel.Client(panel.Server with { Username = username, Password = password })
            .ListUsersAsync(default);

        Assert.Equal(PanelRefusalReason.CredentialNotAdmitted, users.Refusal);
    }

    /// <summary>
    /// A 500 status is not read as a refusal, so the client must throw instead of returning a
    /// result.
    /// </summary>
    [Fact]
    public async Task AnotherFailingStatus_IsAFault()
        => await Assert.ThrowsAsync<DirectAdminApiException>(
            () => Answering(HttpStatusCode.InternalServerError, "{}").ListUsersAsync(default));

    /// <summary>
    /// An OK reply with error "0" still fails if its url has a script scheme or is absent; either
    /// must give TargetUnreachable, and neither may hand back a link.
    /// </summary>
    [Theory]
    [InlineData("""{"error":"0","url":"javascript:alert(1)"}""")]
    [InlineData("""{"error":"0"}""")]
    public async Task AnUnusableLoginUrl_IsRefused(string body)
        => Assert.Equal(DirectAdminResult<string>.Refuse(PanelRefusalReason.TargetUnreachable),
            await Answering(HttpStatusCode.OK, body).CreateLoginUrlAsync("alice", null, default));

    /// <summary>Answers every request with one status and body.</summary>
    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <inheritdoc />
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body), RequestMessage = request });
    }
}
