/// <summary>
/// The assembly version attributes in AssemblyInfo.cs take their value from here.
/// </summary>
internal static class ReleaseMetadata
{
    internal const string Version = "1.5.2.7";
}
