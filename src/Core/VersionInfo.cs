/*
 * The running version, read from this assembly, whose version the project file sets.
 */
namespace PdfCentral.Core;

/// <summary>The version of the running copy.</summary>
public static class VersionInfo
{
    /// <summary>The assembly version, four parts (e.g. 0.5.1.0).</summary>
    public static Version Current { get; } = typeof(VersionInfo).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>The running version for display, three parts (e.g. 0.5.1).</summary>
    public static string Display => Current.ToString(3);
}
