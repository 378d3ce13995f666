using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Infrastructure.Exceptions;

/// <summary>
/// Raised when DirectAdmin did not carry out a command.
/// </summary>
public sealed class DirectAdminApiException : Exception
{
    /// <summary>
    /// Creates an exception for a reply read from the body — one that arrived, but said no.
    /// </summary>
    /// <param name="command">The command the reply answers.</param>
    /// <param name="httpStatus">The status the panel returned.</param>
    /// <param name="problem">What was wrong, as a reader could say it.</param>
    public DirectAdminApiException(string command, int httpStatus, string problem)
        : base($"DirectAdmin {command} failed with HTTP {httpStatus}: {problem}.")
    {
    }

    /// <summary>
    /// Creates an exception for a request that never produced a reply readable from its body — it was too large, came
    /// from another host, or never produced a reply at all.
    /// </summary>
    /// <param name="command">The command the reply would have answered.</param>
    /// <param name="fault">Why no reply was readable.</param>
    public DirectAdminApiException(string command, PluginHttpFault fault)
        : base($"DirectAdmin {command} failed: {Describe(fault)}.")
    {
    }

    /// <summary>States why a broken conversation was refused.</summary>
    /// <param name="fault">The fault.</param>
    private static string Describe(PluginHttpFault fault) => fault switch
    {
        PluginHttpFault.ResponseTooLarge => "the answer is larger than the limit",
        PluginHttpFault.WrongHost => "the answer came from another host",
        PluginHttpFault.ConnectionFailed => "the connection was refused or dropped",
        PluginHttpFault.TimedOut => "the panel did not answer before the deadline",
        _ => throw new ArgumentOutOfRangeException(
            nameof(fault),
            fault,
            "Unknown plugin HTTP fault."),
    };
}
