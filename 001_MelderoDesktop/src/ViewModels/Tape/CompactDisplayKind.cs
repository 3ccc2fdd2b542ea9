namespace Meldero.Desktop.ViewModels.Tape;

/// <summary>Which calculation mode a compact-mode display is previewing [spec §8.3].</summary>
public enum CompactDisplayKind { Simple, Financial, School, Engineer, Programming }
