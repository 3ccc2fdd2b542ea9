namespace Meldero.Build;

/// <summary>
/// Marks a type for the build's obfuscation step; Exclude keeps its names as they are.
/// </summary>
[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class ReactorObfuscationAttribute : Attribute
{
    public bool Exclude { get; set; }
}
