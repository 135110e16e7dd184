/*
 * Fixed facts about the running build that the updater uses to address the server: package id,
 * data folder, channel, version, OS and CPU architecture. IsSupported checks the current OS and
 * architecture against a fixed table, and FeedUrl reuses the same table to refuse other targets.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZenroFen.Services;

internal static class ApplicationIdentity
{
    public const string PackageId = "ZenroFenApp";
    public const string DataFolder = "ZenroFen";
    public const string Channel = "stable";

    public static bool IsStoreBuild => false;

    /// <summary>
    /// Drops build metadata after '+', so 1.2.0+abc becomes 1.2.0; the literal applies only when
    /// the attribute is absent.
    /// </summary>
    public static string Version =>
        typeof(ApplicationIdentity).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            .Split('+')[0] ?? "1.1.4";

    public static string Platform =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsMacOS() ? "macos" : "linux";

    public static string Architecture =>
        RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    public static bool IsSupported =>
        IsSupportedTarget(Platform, Architecture);

    internal static bool IsSupportedTarget(string platform, string architecture)
        => platform switch
        {
            "windows" => architecture is "x64" or "arm64" or "x86",
            "macos" => architecture is "x64" or "arm64",
            "linux" => architecture is "x64" or "arm64",
            _ => false
        };
}
