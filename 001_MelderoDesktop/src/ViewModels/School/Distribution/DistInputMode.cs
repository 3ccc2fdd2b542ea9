namespace Meldero.Desktop.ViewModels.School.Distribution;
/// <summary>The variable tray's <c>VARIABLE/LIST</c> declaration change [SPEC §435-439].</summary>
public enum DistInputMode { Variable, List }
