namespace Meldero.Engine.Spreadsheet.StoreRecall;

/// <summary>
/// The orientation a recalled payload is read back in. <see cref="Auto"/> derives shape from the
/// recalled data's own width/height alone; <see cref="Column"/>/<see cref="Row"/> are the explicit
/// orientations.
/// </summary>
public enum RecallOrientation
{
    /// <summary>
    /// Shape derives from the recalled data's own width/height alone.</summary>
    Auto,
    /// <summary>
    /// One column wide; orientation hint <c>column</c>.</summary>
    Column,
    /// <summary>
    /// One row tall; orientation hint <c>row</c>.</summary>
    Row,
}
