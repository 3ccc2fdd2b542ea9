using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>
/// The form the Engineer layout writes its keys in: a cell span, the key's layer and glyph, a label
/// key, the labels printed for 2nd, 3rd and the arrows, and the spoken description.
/// </summary>
public sealed partial record KeyDef
{
    public KeyDef(string Id, CalcCommand Command, KeycapVariant Variant, string Label, string? SecondLabel,
        int Row, int Col, int RowSpan, int ColSpan, KeyLayer KeyLayer = KeyLayer.Base, KeyGlyph Glyph = KeyGlyph.None,
        string? LabelKey = null, string? LabelSecond = null, string? LabelThird = null, string? LabelNav = null,
        bool HasDegMew = false, string? description = null)
        : this(Id, Command, Variant, Label, SecondLabel, Row, Col, description, KeyLayer, Glyph, LabelKey,
            description, LabelSecond, LabelThird ?? LabelNav, HasDegMew)
    {
    }
}
