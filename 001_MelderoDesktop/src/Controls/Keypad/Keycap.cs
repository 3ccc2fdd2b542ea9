/*
 * A button that draws one calculator keycap. Its content is rebuilt from its styled properties
 * into a single-cell Grid: a centred label or maths glyph, up to three small corner annotations,
 * and an optional hint line along the top. The Variant property only swaps one style class and
 * leaves the content alone. The static constructor ties every content-affecting property to a full
 * rebuild, and the instance constructor runs both steps once so that defaults also take effect.
 * The automation peer reports a spoken name built from AutomationName, a localised glyph phrase or
 * the label, in that order.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Controls.MathPrimitives;
using Meldero.Desktop.Resources;

namespace Meldero.Desktop.Controls.Keypad;

public sealed partial class Keycap : Button
{
    /// <summary>
    /// Defaults to Digit. A change here only swaps style classes through ApplyVariantClasses and
    /// does not rebuild content.
    /// </summary>
    public static readonly StyledProperty<KeycapVariant> VariantProperty =
        AvaloniaProperty.Register<Keycap, KeycapVariant>(nameof(Variant), KeycapVariant.Digit);

    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<Keycap, string?>(nameof(Label));

    public static readonly StyledProperty<string?> SecondLabelProperty =
        AvaloniaProperty.Register<Keycap, string?>(nameof(SecondLabel));

    public static readonly StyledProperty<KeyGlyph> GlyphProperty =
        AvaloniaProperty.Register<Keycap, KeyGlyph>(nameof(Glyph), KeyGlyph.None);

    // Corner annotations: ShiftGlyph sits top left, CtrlGlyph top right (or
    // bottom right when CtrlGlyphAtBottom is set), AlphaGlyph bottom right.
    // Each key sets only the slots it uses.
    public static readonly StyledProperty<string?> ShiftGlyphProperty =
        AvaloniaProperty.Register<Keycap, string?>(nameof(ShiftGlyph));

    public static readonly StyledProperty<string?> CtrlGlyphProperty =
        AvaloniaProperty.Register<Keycap, string?>(nameof(CtrlGlyph));

    public static readonly StyledProperty<string?> AlphaGlyphProperty =
        AvaloniaProperty.Register<Keycap, string?>(nameof(AlphaGlyph));

    public static readonly StyledProperty<bool> CtrlGlyphAtBottomProperty =
        AvaloniaProperty.Register<Keycap, bool>(nameof(CtrlGlyphAtBottom), false);

    public static readonly StyledProperty<string?> AutomationNameProperty =
        AvaloniaProperty.Register<Keycap, string?>(nameof(AutomationName));

    /// <summary>
    /// This list must hold every class ClassFor can return, because ApplyVariantClasses removes
    /// only these before adding the new one. A class missing here would stay behind after a variant
    /// change.
    /// </summary>
    private static readonly string[] VariantClasses = new[]
    {
        "digit", "op", "fn", "util", "mem", "eq", "ans",
    };

    /// <summary>
    /// The class handlers fire for any Keycap instance. Each content property causes a full
    /// RebuildContent, so setting five of them in markup rebuilds the content five times.
    /// </summary>
    static Keycap()
    {
        VariantProperty.Changed.AddClassHandler<Keycap>((k, _) => k.ApplyVariantClasses());
        LabelProperty.Changed.AddClassHandler<Keycap>((k, _) => k.RebuildContent());
        SecondLabelProperty.Changed.AddClassHandler<Keycap>((k, _) => k.RebuildContent());
        GlyphProperty.Changed.AddClassHandler<Keycap>((k, _) => k.RebuildContent());
        ShiftGlyphProperty.Changed.AddClassHandler<Keycap>((k, _) => k.RebuildContent());
        CtrlGlyphProperty.Changed.AddClassHandler<Keycap>((k, _) => k.RebuildContent());
        AlphaGlyphProperty.Changed.AddClassHandler<Keycap>((k, _) => k.RebuildContent());
        CtrlGlyphAtBottomProperty.Changed.AddClassHandler<Keycap>((k, _) => k.RebuildContent());
    }

    /// <summary>
    /// Changed handlers do not fire for default values. Without these calls, a new Digit keycap
    /// with nothing set would have no variant class and no Content.
    /// </summary>
    public Keycap()
    {
        Classes.Add("keycap");
        ApplyVariantClasses();
        RebuildContent();
    }

    public KeycapVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? SecondLabel
    {
        get => GetValue(SecondLabelProperty);
        set => SetValue(SecondLabelProperty, value);
    }

    public KeyGlyph Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string? ShiftGlyph
    {
        get => GetValue(ShiftGlyphProperty);
        set => SetValue(ShiftGlyphProperty, value);
    }

    public string? CtrlGlyph
    {
        get => GetValue(CtrlGlyphProperty);
        set => SetValue(CtrlGlyphProperty, value);
    }

    public string? AlphaGlyph
    {
        get => GetValue(AlphaGlyphProperty);
        set => SetValue(AlphaGlyphProperty, value);
    }

    public bool CtrlGlyphAtBottom
    {
        get => GetValue(CtrlGlyphAtBottomProperty);
        set => SetValue(CtrlGlyphAtBottomProperty, value);
    }

    public string? AutomationName
    {
        get => GetValue(AutomationNameProperty);
        set => SetValue(AutomationNameProperty, value);
    }

    /// <summary>
    /// Any enum value not listed falls back to "digit", so a keycap always ends up with exactly one
    /// variant class.
    /// </summary>
    private static string ClassFor(KeycapVariant variant) => variant switch
    {
        KeycapVariant.Digit => "digit",
        KeycapVariant.Op => "op",
        KeycapVariant.Fn => "fn",
        KeycapVariant.Util => "util",
        KeycapVariant.Mem => "mem",
        KeycapVariant.Eq => "eq",
        KeycapVariant.Ans => "ans",
        _ => "digit",
    };

    /// <summary>
    /// Example: going from Digit to Op removes "digit", along with any other variant classes, and
    /// then adds "op". The key therefore never carries two variant colours at once.
    /// </summary>
    private void ApplyVariantClasses()
    {
        foreach (var existing in VariantClasses)
        {
            Classes.Remove(existing);
        }

        Classes.Add(ClassFor(Variant));
    }

    /// <summary>
    /// Each call discards the old Content and builds a fresh Grid. Every child shares the one cell
    /// and overlaps the others, so alignment and margins alone place them, and later children draw
    /// on top of earlier ones.
    /// </summary>
    private void RebuildContent()
    {
        var stack = new Grid();
        Control core = Glyph == KeyGlyph.None ? BuildLabel() : BuildGlyph();
        core.HorizontalAlignment = HorizontalAlignment.Center;
        core.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(core);

        // When any annotation is present, the button's content is stretched so the Grid fills the
        // whole key. The corner glyphs can then reach the key's edges instead of clustering around
        // the centred core.
        if (!string.IsNullOrEmpty(SecondLabel) ||
            !string.IsNullOrEmpty(ShiftGlyph) ||
            !string.IsNullOrEmpty(CtrlGlyph) ||
            !string.IsNullOrEmpty(AlphaGlyph))
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
        }

        // With CtrlGlyphAtBottom the ctrl glyph moves to the bottom-right
        // corner and the shift glyph sits closer to the top edge.
        var topY = CtrlGlyphAtBottom ? 3.0 : 7.0;
        // The shift glyph is always inset 9 from the left. Its top inset is 3 when the ctrl glyph
        // is moved to the bottom and 7 otherwise.
        AddCornerGlyph(stack, ShiftGlyph, HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(9, topY, 0, 0), "keycap-corner-shift");
        if (CtrlGlyphAtBottom)
        {
            AddCornerGlyph(stack, CtrlGlyph, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 9, 3), "keycap-corner-ctrl");
        }
        else
        {
            AddCornerGlyph(stack, CtrlGlyph, HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, 7, 9, 0), "keycap-corner-ctrl");
        }
        // Both right-corner glyphs are inset 9 from the right. When CtrlGlyphAtBottom is set, the
        // ctrl glyph's bottom inset is 3 and the alpha glyph's is 7, so the two share the
        // bottom-right corner 4 apart.
        AddCornerGlyph(stack, AlphaGlyph, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 9, 7), "keycap-corner-alpha");

        // The hint is 9-point bold, centred at the top and 3 below the edge. It is added last, so
        // it draws above the core and the corner glyphs.
        if (!string.IsNullOrEmpty(SecondLabel))
        {
            var secondLabel = new TextBlock
            {
                Text = SecondLabel,
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0),
            };
            secondLabel.Classes.Add("keycap-second-hint");
            stack.Children.Add(secondLabel);
        }

        Content = stack;
    }

    // A corner glyph is a small TextBlock carrying its colour class. An empty
    // glyph (no such function on this key) places nothing.
    private static void AddCornerGlyph(Grid host, string? glyph, HorizontalAlignment h, VerticalAlignment v, Thickness margin, string colourClass)
    {
        // A null glyph and an empty glyph both add nothing, so there is no empty TextBlock taking
        // up space.
        if (string.IsNullOrEmpty(glyph))
        {
            return;
        }

        var tb = new TextBlock
        {
            Text = glyph,
            FontSize = CornerGlyphFontSize,
            FontWeight = FontWeight.SemiBold,
            Opacity = CornerGlyphOpacity,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margin,
        };
        tb.Classes.Add(colourClass);
        host.Children.Add(tb);
    }

    /// <summary>
    /// A null Label gives an empty TextBlock, so the key still has a core child to centre.
    /// </summary>
    private Control BuildLabel()
    {
        return new TextBlock
        {
            Text = Label ?? string.Empty,
            TextAlignment = TextAlignment.Center,
        };
    }

    /// <summary>
    /// Each glyph is drawn with placeholder operands (x, y, n, 2) that match the text GlyphPhrase
    /// speaks. Any glyph not handled here falls back to showing the plain label.
    /// </summary>
    private Control BuildGlyph()
    {
        return Glyph switch
        {
            KeyGlyph.Fraction => new FracPresenter
            {
                Numerator = "x",
                Denominator = "y",
                FontSize = 14,
            },
            KeyGlyph.SquareRoot => new RootPresenter
            {
                Radicand = "x",
                FontSize = 20,
            },
            KeyGlyph.Square => new SupSubPresenter
            {
                BaseText = "x",
                Superscript = "2",
                FontSize = 20,
            },
            KeyGlyph.Power => new SupSubPresenter
            {
                BaseText = "x",
                Superscript = "n",
                FontSize = 20,
            },
            _ => new TextBlock { Text = Label ?? string.Empty },
        };
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new KeycapAutomationPeer(this);

    private sealed partial class KeycapAutomationPeer : ButtonAutomationPeer
    {
        /// <summary>
        /// If the owner's resolved name is empty, the standard button name is used, and an empty
        /// string replaces null, so the peer never reports null.
        /// </summary>
        protected override string GetNameCore()
        {
            var name = _owner.EffectiveAutomationName();
            return string.IsNullOrEmpty(name) ? (base.GetNameCore() ?? string.Empty) : name;
        }
    }

    /// <summary>
    /// Precedence is an explicit AutomationName first, then a phrase for the drawn glyph, then
    /// Label, and finally an empty string. For example, a Square key with no AutomationName
    /// resolves to the localised form of "x to the 2".
    /// </summary>
    internal string EffectiveAutomationName()
    {
        if (!string.IsNullOrEmpty(AutomationName))
        {
            return AutomationName;
        }

        if (Glyph != KeyGlyph.None)
        {
            return GlyphPhrase(Glyph);
        }

        return Label ?? string.Empty;
    }

    /// <summary>
    /// The operands match the ones BuildGlyph draws, so the spoken name describes the visible
    /// glyph. Square and Power share one template and differ only in the superscript argument.
    /// </summary>
    private string GlyphPhrase(KeyGlyph glyph)
    {
        switch (glyph)
        {
            case KeyGlyph.Fraction:
                return Localise("math.frac.concise.template", new Dictionary<string, object?>
                {
                    ["num"] = "x",
                    ["den"] = "y",
                }, "fraction x over y");

            case KeyGlyph.SquareRoot:
                return Localise("math.root.square.concise.template", new Dictionary<string, object?>
                {
                    ["radicand"] = "x",
                }, "square root of x");

            case KeyGlyph.Square:
                return Localise("math.supsub.sup.concise.template", new Dictionary<string, object?>
                {
                    ["base"] = "x",
                    ["sup"] = "2",
                }, "x to the 2");

            case KeyGlyph.Power:
                return Localise("math.supsub.sup.concise.template", new Dictionary<string, object?>
                {
                    ["base"] = "x",
                    ["sup"] = "n",
                }, "x to the n");

            default:
                return Label ?? string.Empty;
        }
    }

    /// <summary>
    /// The fallback is returned when no provider exists, or when the provider echoes the key back
    /// (ordinal comparison), which is taken to mean the lookup failed. For example, Get returning
    /// "math.root.square.concise.template" unchanged yields "square root of x".
    /// </summary>
    private string Localise(string key, IReadOnlyDictionary<string, object?> args, string fallback)
    {
        if (StringProvider is null)
        {
            return fallback;
        }

        var s = StringProvider.Get(key, args);
        return string.Equals(s, key, StringComparison.Ordinal) ? fallback : s;
    }
}
