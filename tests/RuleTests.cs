/*
 * Checks the rules the jobs rest on without any panel or network: which domains, usernames and
 * panel paths pass, how megabyte and count texts become numbers, and how an address is read from
 * product options. It also checks how a refusal reason is chosen from the panel's words, how a
 * reply body is parsed, and how an endpoint builds command URIs and authorization headers.
 */
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Tests;

/// <summary>The rules the jobs rest on: names, sizes, paths, options, refusals, replies and the endpoint.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Labels must be ASCII and joined by dots. A single label, a trailing dot, a leading hyphen or
    /// an underscore fails, and null fails too.
    /// </summary>
    [Theory]
    [InlineData("mail.example.com", true)]
    [InlineData("xn--bcher-kva.example", true)]
    [InlineData("localhost", false)]
    [InlineData("example.com.", false)]
    [InlineData("-a.example", false)]
    [InlineData("a_b.example", false)]
    [InlineData(null, false)]
    public void Domains_TakeDottedAsciiLabels(string? domain, bool valid)
        => Assert.Equal(valid, DirectAdminDomains.IsValid(domain));

    /// <summary>
    /// Ten characters pass and eleven fail. The first character must be a lowercase letter.
    /// </summary>
    [Theory]
    [InlineData("alice", true)]
    [InlineData("abcdefghi0", true)]
    [InlineData("abcdefghi01", false)]
    [InlineData("1alice", false)]
    [InlineData("Alice", false)]
    [InlineData("al_ice", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Usernames_TakeALowercaseLetterThenLettersAndDigits(string? username, bool valid)
        => Assert.Equal(valid, DirectAdminUsernames.IsValid(username));

    /// <summary>
    /// Padding is trimmed and a megabyte is 1_048_576 bytes, so 10 gives 10_485_760 and 0.5 gives
    /// 524_288. A count takes only whole numbers, so 0.5 gives none. A tiny fraction comes to 0
    /// bytes. 9000000000000 MB would exceed a long and gives null.
    /// </summary>
    [Theory]
    [InlineData(" 10 ", 10_485_760L, 10)]
    [InlineData("0.5", 524_288L, null)]
    [InlineData("0.0000001", 0L, null)]
    [InlineData("unlimited", null, null)]
    [InlineData("-1", null, null)]
    [InlineData("", null, null)]
    [InlineData("9000000000000", null, null)]
    public void MegabytesAndCounts_ReadOnlyNonNegativeNumbers(string text, long? bytes, int? count)
    {
        Assert.Equal(bytes, DirectAdminMegabytes.ToBytes(text));
        Assert.Equal(count, DirectAdminCounts.ToCount(text));
    }

    /// <summary>
    /// A path must start with a single slash and hold no backslash, space or control character. A
    /// leading double slash would name another host.
    /// </summary>
    [Theory]
    [InlineData("/CMD_FILE_MANAGER?path=/x", true)]
    [InlineData("//other.example/", false)]
    [InlineData("/a\\b", false)]
    [InlineData("/a b", false)]
    [InlineData("/a\u0007", false)]
    [InlineData("CMD_FILE_MANAGER", false)]
    [InlineData(null, false)]
    public void Paths_StayOnThePanel(string? path, bool accepted)
        => Assert.Equal(accepted, DirectAdminPaths.IsAccepted(path));

    /// <summary>
    /// A missing or blank ip reads successfully as no address, and padding is trimmed. A bare
    /// number or a host name fails.
    /// </summary>
    [Theory]
    [InlineData(null, true, null)]
    [InlineData(" ", true, null)]
    [InlineData(" 203.0.113.9 ", true, "203.0.113.9")]
    [InlineData("2001:db8::9", true, "2001:db8::9")]
    [InlineData("9", false, null)]
    [InlineData("panel.example", false, null)]
    public void ProductOptions_ReadAnAddressOrNone(string? ip, bool read, string? address)
    {
        var options = ip == null ? new Dictionary<string, string>() : new() { ["ip"] = ip };

        Assert.Equal((read, address), (DirectAdminProductOptions.TryReadAddress(options, out var got), got));
    }

    /// <summary>
    /// The reason follows the panel's own words, and the caller's inputs do not decide it. domain1
    /// sits in both the text and the input, yet the result stays ServerError.
    /// </summary>
    [Theory]
    [InlineData("That username is already taken", null, "", PanelRefusalReason.InvalidAccountName)]
    [InlineData("A required field is missing", "USERNAME", "", PanelRefusalReason.InvalidAccountName)]
    [InlineData("That domain is already in use", null, "", PanelRefusalReason.InvalidDomain)]
    [InlineData("Package gold does not exist for this username", null, "gold", PanelRefusalReason.PackageNotFound)]
    [InlineData("The passwords do not match", null, "", PanelRefusalReason.ServerError)]
    [InlineData("Cannot create user domain1", null, "domain1", PanelRefusalReason.ServerError)]
    public void Refusals_AreReadFromThePanelsWordsNotTheCallers(string text, string? details, string input,
        PanelRefusalReason reason)
        => Assert.Equal(reason, DirectAdminRefusals.Classify(text, details, [input]));

    [Fact]
    public void ReplyReader_ReadsTheErrorMarkerAndBareLists()
    {
        // error "1" marks a failure, and a numeric field is read back as text.
        var refused = DirectAdminReplyReader.Read("CMD", 200, """{"error":"1","text":"No","details":"why","n":5}""");
        Assert.Equal((true, "No", "why", "5"), (refused.Failed, refused.Text, refused.Details, refused.Field("n")));
        Assert.False(DirectAdminReplyReader.Read("CMD", 200, """{"error":"0"}""").Failed);

        // In a bare list, strings and numbers become text items and the object is dropped.
        var list = DirectAdminReplyReader.Read("CMD", 200, """["a", 2, {"x": 1}]""");
        Assert.False(list.Failed);
        Assert.Equal(["a", "2"], list.List);

        // Neither HTML nor a bare JSON string is an accepted reply shape, so both throw.
        Assert.Throws<DirectAdminApiException>(() => DirectAdminReplyReader.Read("CMD", 200, "<html>"));
        Assert.Throws<DirectAdminApiException>(() => DirectAdminReplyReader.Read("CMD", 200, "\"text\""));
    }

    [Fact]
    public void Endpoint_EscapesArgumentsAndSignsInWithTheTokenFirst()
    {
        var endpoint = DirectAdminEndpoint.TryCreate(new PanelServerConnection("s", "panel.example", "admin", "pw", "tok"))!;

        // A bare host gets https and port 2222, and reserved characters in names and values are
        // escaped.
        Assert.Equal("https://panel.example:2222/CMD_X?a%26b=c%3Dd",
            endpoint.CommandUri("CMD_X", [new("a&b", "c=d")]).AbsoluteUri);
        // The token takes the password's place in the credentials.
        Assert.Equal("admin:tok", Encoding.UTF8.GetString(Convert.FromBase64String(endpoint.AuthorizationFor(null).Parameter!)));
        // Acting for a user puts admin|alice before the token.
        Assert.Equal("admin|alice:tok", Encoding.UTF8.GetString(Convert.FromBase64String(endpoint.AuthorizationFor("alice").Parameter!)));
    }

    /// <summary>
    /// An ftp scheme, no address, or a blank name or password leaves no endpoint at all.
    /// </summary>
    [Theory]
    [InlineData("ftp://panel.example", "admin", "pw")]
    [InlineData(null, "admin", "pw")]
    [InlineData("panel.example", " ", "pw")]
    [InlineData("panel.example", "admin", " ")]
    public void Endpoint_IsNoneWithoutAUsableAddressOrCredentials(string? url, string username, string password)
        => Assert.Null(DirectAdminEndpoint.TryCreate(new PanelServerConnection("s", url, username, password, null)));
}
