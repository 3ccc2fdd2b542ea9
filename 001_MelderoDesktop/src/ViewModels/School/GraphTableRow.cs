namespace Meldero.Desktop.ViewModels.School;

/// <summary>Immutable (x, y) row rendered in the Graph mode's table grid; text is pre-formatted by the owning list.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed class GraphTableRow
{
    /// <summary>Initialises a row by its pre-formatted x and y labels.</summary>
    public GraphTableRow(string x, string y)
    {
        // The strings are stored as given, with no formatting here. A change of display settings
        // needs new rows from the owning list.
        X = x;
        Y = y;
    }

    /// <summary>X-value label, already formatted for the active display settings.</summary>
    public string X { get; }

    /// <summary>Y-value label, formatted just like <see cref="X"/>.</summary>
    public string Y { get; }
}
