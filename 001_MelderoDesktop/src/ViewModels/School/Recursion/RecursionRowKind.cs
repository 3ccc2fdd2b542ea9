namespace Meldero.Desktop.ViewModels.School.Recursion;

/// <summary>Distinct grid states [R F1]: a data row, the "..." separating row once Auto-fill hits the cap,
/// and the reserved closed-form-limit trailer.</summary>
public enum RecursionRowKind { Data, Ellipsis, Limit }

/// <summary>The visual lens [G1] — Graph↔Cobweb switch; f(x)=g(x)=x appears only inside Cobweb.</summary>
public enum RecursionVisualMode { Graph, Cobweb }
