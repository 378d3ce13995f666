// Stand-in for the host panel's plugin SDK: the enumerations a plugin answers with.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a panel refused a verb.</summary>
public enum PanelRefusalReason
{
    /// <summary>The panel could not be reached, or no connection to it could be made.</summary>
    ConnectionFailed,
    /// <summary>The panel did not admit the credential.</summary>
    CredentialNotAdmitted,
    /// <summary>The account name is not one the panel takes.</summary>
    InvalidAccountName,
    /// <summary>The domain is not one the panel takes.</summary>
    InvalidDomain,
    /// <summary>The package is not on the panel.</summary>
    PackageNotFound,
    /// <summary>The panel refused for any other reason.</summary>
    ServerError,
    /// <summary>The panel answered with no usable target.</summary>
    TargetUnreachable,
}

/// <summary>Why an HTTP exchange gave no readable answer.</summary>
public enum PluginHttpFault
{
    /// <summary>The answer is larger than the caller's limit.</summary>
    ResponseTooLarge,
    /// <summary>The answer came from another scheme, host or port.</summary>
    WrongHost,
    /// <summary>No connection was made, or it dropped.</summary>
    ConnectionFailed,
    /// <summary>The deadline passed.</summary>
    TimedOut,
}

/// <summary>The level of a panel account.</summary>
public enum PanelAccountLevel
{
    /// <summary>An ordinary account.</summary>
    User,
    /// <summary>An account that sells accounts of its own.</summary>
    Reseller,
}

/// <summary>The state of a listed account.</summary>
public enum PanelAccountStatus
{
    /// <summary>The account is in service.</summary>
    Active,
    /// <summary>The account is suspended.</summary>
    Suspended,
}

/// <summary>How a connection test ended.</summary>
public enum PanelConnectionOutcome
{
    /// <summary>The panel answered and the credentials were taken.</summary>
    Connected,
    /// <summary>The server names no credentials.</summary>
    NotConfigured,
    /// <summary>The server names no reachable address.</summary>
    Unreachable,
    /// <summary>The panel refused the credentials.</summary>
    CredentialsRejected,
    /// <summary>The test failed for any other reason.</summary>
    Failed,
}
