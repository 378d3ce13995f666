// Stand-in for the host panel's plugin SDK: the results a plugin answers with. Each prints which result it is and
// what it carries.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The result of a create.</summary>
public sealed record PanelCreateResult(string Outcome, string? Username, string? Domain, string? ControlPanelUrl,
    PanelRefusalReason? Reason)
{
    /// <summary>The account was created.</summary>
    public static PanelCreateResult Created(string username, string controlPanelUrl)
        => new(nameof(Created), username, null, controlPanelUrl, null);

    /// <summary>The account was already there.</summary>
    public static PanelCreateResult AlreadyExists(string username, string? domain, string controlPanelUrl)
        => new(nameof(AlreadyExists), username, domain, controlPanelUrl, null);

    /// <summary>The panel refused.</summary>
    public static PanelCreateResult Refused(PanelRefusalReason reason) => new(nameof(Refused), null, null, null, reason);
}

/// <summary>The result of a verb on one account.</summary>
public sealed record PanelActionResult(string Outcome, PanelRefusalReason? Reason)
{
    /// <summary>The verb was carried out.</summary>
    public static PanelActionResult Done() => new(nameof(Done), null);

    /// <summary>The account was already as asked.</summary>
    public static PanelActionResult AlreadyDone() => new(nameof(AlreadyDone), null);

    /// <summary>The account is not on the panel.</summary>
    public static PanelActionResult NotFound() => new(nameof(NotFound), null);

    /// <summary>The panel refused.</summary>
    public static PanelActionResult Refused(PanelRefusalReason reason) => new(nameof(Refused), reason);
}

/// <summary>The result of a single sign-on request.</summary>
public sealed record PanelSsoResult(string Outcome, string? Url, PanelRefusalReason? Reason)
{
    /// <summary>A link was issued.</summary>
    public static PanelSsoResult Issued(string url) => new(nameof(Issued), url, null);

    /// <summary>The account is not on the panel.</summary>
    public static PanelSsoResult NotFound() => new(nameof(NotFound), null, null);

    /// <summary>The panel refused.</summary>
    public static PanelSsoResult Refused(PanelRefusalReason reason) => new(nameof(Refused), null, reason);
}

/// <summary>The result of a usage read.</summary>
public sealed record PanelUsageResult(string Outcome, PanelUsage? Usage, PanelRefusalReason? Reason)
{
    /// <summary>The usage was read.</summary>
    public static PanelUsageResult Read(PanelUsage usage) => new(nameof(Read), usage, null);

    /// <summary>The account is not on the panel.</summary>
    public static PanelUsageResult NotFound() => new(nameof(NotFound), null, null);

    /// <summary>The panel refused.</summary>
    public static PanelUsageResult Refused(PanelRefusalReason reason) => new(nameof(Refused), null, reason);
}

/// <summary>The result of a connection test.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome, string? Version, int? Accounts)
{
    /// <summary>The panel answered, with its version where known and its count of accounts.</summary>
    public static PanelConnectionTestResult Connected(string? version, int accounts)
        => new(PanelConnectionOutcome.Connected, version, accounts);

    /// <summary>The test failed.</summary>
    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, null);
}

/// <summary>The result of a list read.</summary>
public sealed record PanelAccountListResult(string Outcome, IReadOnlyList<PanelAccount> Accounts, string? NextCursor,
    PanelRefusalReason? Reason)
{
    /// <summary>One page, and the cursor of the next when there is one.</summary>
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor)
        => new(nameof(Page), accounts, nextCursor, null);

    /// <summary>The panel refused.</summary>
    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new(nameof(Refused), [], null, reason);
}

/// <summary>A value read from the panel.</summary>
public sealed record ValueResult<T, TReason>(string Outcome, T? Value, TReason? Reason)
    where T : class
    where TReason : struct
{
    /// <summary>The value was read.</summary>
    public static ValueResult<T, TReason> Done(T value) => new(nameof(Done), value, null);

    /// <summary>The account is not on the panel.</summary>
    public static ValueResult<T, TReason> NotFound() => new(nameof(NotFound), null, null);

    /// <summary>The panel refused.</summary>
    public static ValueResult<T, TReason> Refused(TReason reason) => new(nameof(Refused), null, reason);
}
