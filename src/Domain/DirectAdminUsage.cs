namespace Renrelia.Hostpanel.Plugins.DirectAdmin.Domain;

/// <summary>
/// A point-in-time snapshot of disk + bandwidth consumed by a single
/// DirectAdmin account, as reported by the server.
/// </summary>
/// <param name="DiskUsedBytes">Disk space used, in bytes.</param>
/// <param name="BandwidthUsedBytes">Bandwidth used, in bytes.</param>
public sealed record DirectAdminUsage(
    long? DiskUsedBytes,
    long? BandwidthUsedBytes);
