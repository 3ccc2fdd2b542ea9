namespace Meldero.Desktop.Library;

/// <summary>The Save to Library sheet resolved the three-way collision (csl/exec-containers.md
/// §2.2); an Ok save installed or replaced a W0009-free body under the chosen name.</summary>
public enum SaveOutcomeKind { Ok, Protected, NameCollision, VersionDowngrade }
