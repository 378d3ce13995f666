using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;

/// <summary>
/// One DirectAdmin request, described rather than performed.
/// </summary>
/// <param name="Method">How the request is made.</param>
/// <param name="Command">The command's name, as DirectAdmin spells it, for example <c>CMD_API_ACCOUNT_USER</c>.</param>
/// <param name="Arguments">What the caller asks of the command, in the order it is sent.</param>
/// <param name="CallerInputs">
/// The names among <paramref name="Arguments"/> that came from the facilities and users rather than from DirectAdmin's
/// own code — the names a validation error enumerates, so a refusal names what a person typed.
/// </param>
/// <param name="ActAs">
/// The account the request is carried out for, when DirectAdmin's resellers act for resellers and users.
/// <see langword="null"/> acts with the administrator's own authority.
/// </param>
internal sealed record DirectAdminCall(
    HttpMethod Method,
    string Command,
    IReadOnlyList<KeyValuePair<string, string>> Arguments,
    IReadOnlyList<string> CallerInputs,
    string? ActAs = null);
