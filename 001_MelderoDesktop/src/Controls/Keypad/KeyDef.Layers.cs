using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>
/// The layered form of a key that the scientific layouts write: a cell span, the layer the key
/// belongs to, a drawn glyph, a label key and the labels printed for 2nd, 3rd and the arrows.
/// </summary>
public sealed partial record KeyDef
{
    public KeyDef(string Id, CalcCommand Command, KeycapVariant Variant, string Label, string? SecondLabel,
        int Row, int Col, int RowSpan, int ColSpan, KeyLayer KeyLayer = KeyLayer.Base, KeyGlyph Glyph = KeyGlyph.None,
        string? LabelKey = null, string? LabelSecond = null, string? LabelThird = null, string? LabelNav = null,
        bool HasDegMew = false, string? description = null)
        : this(Id, Command, Variant, Label, LabelSecond ?? SecondLabel, Row, Col, description)
    {
        this.RowSpan = RowSpan;
        this.ColSpan = ColSpan;
        this.KeyLayer = KeyLayer;
        this.Glyph = Glyph;
        this.LabelKey = LabelKey;
        this.LabelThird = LabelThird;
        this.LabelNav = LabelNav;
        this.HasDegMew = HasDegMew;
    }

    public int RowSpan { get; init; } = 1;
    public int ColSpan { get; init; } = 1;
    public KeyLayer KeyLayer { get; init; }
    public KeyGlyph Glyph { get; init; }
    public string? LabelKey { get; init; }
    public string? LabelThird { get; init; }
    public string? LabelNav { get; init; }

    /// <summary>True for the trigonometric keys, whose result follows the angle mode.</summary>
    public bool HasDegMew { get; init; }
}
