namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain.Enums;

/// <summary>What a lookup of an account found.</summary>
public enum DirectAdminAccountPresence
{
    /// <summary>The account is on the panel.</summary>
    Present,

    /// <summary>The account is not on the panel.</summary>
    Absent,

    /// <summary>The panel refused to say.</summary>
    Refused,
}
