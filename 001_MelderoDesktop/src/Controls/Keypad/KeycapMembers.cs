using Avalonia.Automation.Peers;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>The rest of <see cref="Keycap"/>: corner glyph look, string provider, automation peer.</summary>
public sealed partial class Keycap
{
    private const double CornerGlyphFontSize = 9.5;
    private const double CornerGlyphOpacity = 0.9;

    /// <summary>Translates the spoken glyph phrases; null speaks the English fallbacks.</summary>
    public IStringProvider? StringProvider { get; set; }

    private sealed partial class KeycapAutomationPeer
    {
        private readonly Keycap _owner;

        public KeycapAutomationPeer(Keycap owner)
            : base(owner)
        {
            _owner = owner;
        }
    }
}
