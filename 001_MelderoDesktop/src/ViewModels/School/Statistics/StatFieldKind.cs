namespace Meldero.Desktop.ViewModels.School.Statistics;
/// <summary>list slots take list content; the single-value slots (df, C, p for the parameter
/// tests; Sxy, regression algebra) take the shared Scalar entry surface.</summary>
public enum StatFieldKind { List, Scalar }
