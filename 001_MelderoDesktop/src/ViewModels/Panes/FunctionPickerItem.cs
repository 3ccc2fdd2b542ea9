namespace Meldero.Desktop.ViewModels.Panes;

/// <summary>One engine function a picker lists, by its name.</summary>
public sealed record FunctionPickerItem(string Name);
