using System.Text.Json;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure;

/// <summary>
/// Reads a reply DirectAdmin wrote as JSON, in either of its shapes — an object for an answer, a list of strings for
/// an enumeration.
/// </summary>
internal static class DirectAdminReplyReader
{
    /// <summary>
    /// Reads the reply to <paramref name="command"/>.
    /// </summary>
    /// <param name="command">The command the reply answers.</param>
    /// <param name="httpStatus">The status the panel returned.</param>
    /// <param name="body">The reply, already read.</param>
    /// <returns>The reply as DirectAdmin wrote it.</returns>
    /// <exception cref="DirectAdminApiException">
    /// <paramref name="body"/> is neither a JSON object nor a JSON list.
    /// </exception>
    public static DirectAdminReplyWire Read(string command, int httpStatus, string body)
    {
        // A body the parser rejects is reported as the panel's refusal of this command, carrying
        // its HTTP status, rather than as a parser error.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new DirectAdminApiException(
                command,
                httpStatus,
                "the answer is not JSON");
        }

        // Every value is copied out into new strings before the document is disposed, so nothing
        // returned still points into it.
        using (document)
        {
            // Items keep the order DirectAdmin sent them in.
            return document.RootElement.ValueKind switch
            {
                JsonValueKind.Object => ReadObject(document.RootElement),

                // An enumeration answers with a bare list, which has no failure marker of its own (see
                // DirectAdminReplyWire) — DirectAdmin reports a failed enumeration with an object, HTTP 200.
                JsonValueKind.Array =>
                    new DirectAdminReplyWire(false, null, null, new Dictionary<string, string>(), ReadNames(document.RootElement)),

                // Neither is an answer, so naming the kind would say nothing about why the reply was refused.
                _ => throw new DirectAdminApiException(command, httpStatus,
                    "the answer is neither an object nor a list"),
            };
        }
    }

    /// <summary>
    /// Reads an answer — its scalar fields, and the list it answers with when it is an enumeration.
    /// </summary>
    /// <param name="root">The answer's root object.</param>
    private static DirectAdminReplyWire ReadObject(JsonElement root)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        IReadOnlyList<string> items = Array.Empty<string>();

        foreach (var property in root.EnumerateObject())
        {
            // Only a "list" that holds an array becomes the enumeration. A scalar "list" is kept
            // as an ordinary field, and any other kind is dropped.
            if (property.Name == DirectAdminReplyWire.ListField && property.Value.ValueKind == JsonValueKind.Array)
            {
                items = ReadNames(property.Value);
                continue;
            }

            if (ScalarText(property.Value) is { } value)
            {
                // When a name appears twice, the later value wins.
                fields[property.Name] = value;
            }
        }

        fields.TryGetValue(DirectAdminReplyWire.FailureField, out var failureReason);
        // An absent or empty error field, or exactly "0", means success, and anything else means
        // failure. For example, "1" fails, and a numeric 0.0 is read as "0.0" and also fails.
        var failed = !string.IsNullOrEmpty(failureReason) && failureReason != "0";

        // Text and details also stay in Fields, so they can be read either way.
        fields.TryGetValue(DirectAdminReplyWire.TextField, out var text);
        fields.TryGetValue(DirectAdminReplyWire.DetailsField, out var details);

        return new DirectAdminReplyWire(failed, text, details, fields, items);
    }

    /// <summary>
    /// Reads every scalar of a list, dropping whatever is not one.
    /// </summary>
    /// <param name="array">The list's array.</param>
    private static List<string> ReadNames(JsonElement array)
    {
        var names = new List<string>();

        foreach (var item in array.EnumerateArray())
        {
            // Items that are not scalars are dropped, so the result can be shorter than the array.
            if (ScalarText(item) is { } name)
            {
                names.Add(name);
            }
        }

        return names;
    }

    /// <summary>
    /// Reads a scalar value's text, homogenizing the types DirectAdmin is known to give any one of them:
    /// a numeric value is returned in exactly as many digits as DirectAdmin gave, a boolean as a lowercase word. For a
    /// string value the text is verbatim, even when that text looks like a number. A value that is not a scalar —
    /// objects from nested dictionaries or nested lists the protocol does not use — is skipped.
    /// </summary>
    /// <param name="value">A field's value, or one of a list's items.</param>
    /// <returns>The value's text, or <see langword="null"/> when it is not a scalar.</returns>
    private static string? ScalarText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => bool.TrueString.ToLowerInvariant(),
        JsonValueKind.False => bool.FalseString.ToLowerInvariant(),
        _ => null,
    };
}
