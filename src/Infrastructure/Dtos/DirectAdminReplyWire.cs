namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Dtos;

/// <summary>
/// One reply DirectAdmin wrote, read and no more — what it said, not what any caller meant by it.
/// </summary>
/// <remarks>
/// DirectAdmin answers a failure with <c>error</c> set to something other than zero (and a human reason in
/// <c>text</c>, and optionally <c>details</c>), a success with <c>error</c> zero, and an enumeration with a bare
/// <c>list</c> — which has no failure marker of its own at all.
/// </remarks>
internal sealed record DirectAdminReplyWire(
    bool Failed,
    string? Text,
    string? Details,
    IReadOnlyDictionary<string, string> Fields,
    IReadOnlyList<string> List)
{
    /// <summary>The field that says the command failed — zero (or absent) when it did not.</summary>
    public const string FailureField = "error";

    /// <summary>The field that says why the command failed.</summary>
    public const string TextField = "text";

    /// <summary>The field, sometimes present alongside <see cref="TextField"/>, with the rest of the reason.</summary>
    public const string DetailsField = "details";

    /// <summary>The field naming each of an enumeration's members.</summary>
    public const string ListField = "list";

    /// <summary>
    /// Looks up a field of the reply.
    /// </summary>
    /// <param name="name">The field's name.</param>
    /// <returns>The field's value, or <see langword="null"/> when the reply has no field of that name.</returns>
    public string? Field(string name) => Fields.TryGetValue(name, out var value) ? value : null;
}
