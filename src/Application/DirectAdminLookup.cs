using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Application;

/// <summary>
/// What looking an account up found: its record, no account, or a refusal that says nothing about the account.
/// </summary>
/// <param name="Presence">Which of the three it is.</param>
/// <param name="User">The account's record, when present.</param>
/// <param name="Reason">Why the panel refused, when refused.</param>
public sealed record DirectAdminLookup(DirectAdminAccountPresence Presence, DirectAdminUser? User,
    PanelRefusalReason? Reason)
{
    /// <summary>The account is on neither of the panel's lists.</summary>
    public static DirectAdminLookup Absent { get; } = new(DirectAdminAccountPresence.Absent, null, null);

    /// <summary>The account is there, with its record.</summary>
    public static DirectAdminLookup Present(DirectAdminUser user) => new(DirectAdminAccountPresence.Present, user, null);

    /// <summary>The panel refused to say.</summary>
    public static DirectAdminLookup Refused(PanelRefusalReason reason) =>
        new(DirectAdminAccountPresence.Refused, null, reason);
}
