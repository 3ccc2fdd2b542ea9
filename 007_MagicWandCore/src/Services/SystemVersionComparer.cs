namespace MagicWand.Core.Services;

/// <summary>
/// Reads versions as <see cref="Version"/>, with or without a leading "v".
/// </summary>
internal sealed class SystemVersionComparer : IVersionComparer
{
    public int Compare(string versionA, string versionB) => Parse(versionA).CompareTo(Parse(versionB));

    public Version Parse(string version) => Version.Parse(version.Trim().TrimStart('v', 'V'));
}
