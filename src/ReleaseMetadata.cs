/// <summary>
/// Holds the same value as AssemblyVersion; keep them matching.
/// </summary>
internal static class ReleaseMetadata
{
    internal const string Version = "1.5.2.7";
}
