using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Application.Interfaces;

/// <summary>A panel write's result: accepted, or refused with a reason.</summary>
/// <param name="Refusal">Why the panel refused, or <see langword="null"/> when it accepted.</param>
public sealed record DirectAdminResult(PanelRefusalReason? Refusal)
{
    /// <summary>The panel accepted.</summary>
    public static DirectAdminResult Accept() => new((PanelRefusalReason?)null);

    /// <summary>The panel refused.</summary>
    public static DirectAdminResult Refuse(PanelRefusalReason reason) => new(reason);
}

/// <summary>A panel read's result: the value read, or a refusal with a reason.</summary>
/// <param name="Value">What was read; only meaningful when <paramref name="Refusal"/> is <see langword="null"/>.</param>
/// <param name="Refusal">Why the panel refused, or <see langword="null"/> when it answered.</param>
public sealed record DirectAdminResult<T>(T Value, PanelRefusalReason? Refusal)
    where T : class
{
    /// <summary>The panel answered with <paramref name="value"/>.</summary>
    public static DirectAdminResult<T> Ok(T value) => new(value, null);

    /// <summary>The panel refused; there is no value.</summary>
    public static DirectAdminResult<T> Refuse(PanelRefusalReason reason) => new(null!, reason);
}
