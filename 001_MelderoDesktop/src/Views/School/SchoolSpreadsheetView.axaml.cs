/*
 * Holds a vertical layout offset, a per-instance value and a shared handler for this partial
 * control.
 */
using System;
using Avalonia.Controls;

namespace Meldero.Desktop.Views.School;

public partial class SchoolSpreadsheetView : UserControl
{
    private const double GridWorkspaceOffsetY = 94;

    private double _formulaMonoAdvance;

    /// <summary>
    /// Static, so every instance of this view shares one handler.
    /// </summary>
    private static Action<object> ObjectActionHandler;
}
