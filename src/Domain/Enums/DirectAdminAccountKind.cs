namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain.Enums;

/// <summary>What the panel holds a name as.</summary>
public enum DirectAdminAccountKind
{
    /// <summary>The name is on neither list.</summary>
    None,

    /// <summary>The name is a user's.</summary>
    User,

    /// <summary>The name is a reseller's.</summary>
    Reseller,
}
