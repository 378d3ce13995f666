using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;

/// <summary>
/// Reads why DirectAdmin refused a command from the text it refused with.
/// </summary>
internal static class DirectAdminRefusals
{
    /// <summary>
    /// The reason a refusal's text and details give. The caller's own inputs are taken out first, so what a person
    /// typed (a name such as "domain1") never decides the reason.
    /// </summary>
    /// <param name="text">The panel's reason.</param>
    /// <param name="details">The rest of the panel's reason.</param>
    /// <param name="callerInputs">What the caller sent that a person typed.</param>
    public static PanelRefusalReason Classify(string? text, string? details, IReadOnlyList<string> callerInputs)
    {
        var said = $"{text} {details}";

        // Longer inputs go first, so an input inside another is not taken out of it.
        foreach (var input in callerInputs.Where(input => !string.IsNullOrEmpty(input)).OrderByDescending(input => input.Length))
        {
            said = said.Replace(input, " ", StringComparison.OrdinalIgnoreCase);
        }

        // A package that does not exist is told first, since its text may name the account too.
        if (Says(said, "package") && (Says(said, "not exist") || Says(said, "not found")))
        {
            return PanelRefusalReason.PackageNotFound;
        }

        if (Says(said, "username") || Says(said, "user name"))
        {
            return PanelRefusalReason.InvalidAccountName;
        }

        return Says(said, "domain") ? PanelRefusalReason.InvalidDomain : PanelRefusalReason.ServerError;
    }

    /// <summary>Whether the text holds the phrase, in any case.</summary>
    private static bool Says(string text, string phrase) => text.Contains(phrase, StringComparison.OrdinalIgnoreCase);
}
