/*
 * Result of an update check that App uses to start BRHelper.
 */
namespace BrhLauncher;

internal sealed record UpdateResult(string ExecutablePath, Version? Version, bool WasDownloaded, string? ApiBaseUrl);
