using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Controls.Geometry;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.ViewModels.School.Geometry;

/// <summary>A tool: its glyph, its UI label, and the steps the viewer walks it through before the model runs.</summary>
public sealed class GeoToolDefinition
{
    /// <summary>
    /// Label and step prompts are kept untranslated and translated when read. The steps list is
    /// stored as given.
    /// </summary>
    public GeoToolDefinition(
        GeoToolKind kind,
        GeoToolGroupKind group,
        string label,
        string iconKey,
        string keyHint,
        IReadOnlyList<GeoToolStep> steps,
        GeoEntryKind entry = GeoEntryKind.None)
    {
        Kind = kind;
        Group = group;
        Label = label;
        IconKey = iconKey;
        KeyHint = keyHint;
        Steps = steps;
        Entry = entry;
    }

    /// <summary>What a keyboard tool letter draws. None for a tool driven only by its numeric dialog.</summary>
    public GeoEntryKind Entry { get; }

    public GeoToolKind Kind { get; }

    /// <summary>The group the tool lives in.</summary>
    public GeoToolGroupKind Group { get; }

    public string Label { get; }
    public string IconKey { get; }
    public string KeyHint { get; }
    public IReadOnlyList<GeoToolStep> Steps { get; }
}

/// <summary>
/// One step of a tool: what to ask the viewer for, and the prompt shown for it.
/// </summary>
public sealed class GeoToolStep
{
    public GeoToolStep(GeoPickKind pick, string prompt)
    {
        Pick = pick;
        Prompt = prompt;
    }

    public GeoPickKind Pick { get; }
    public string Prompt { get; }
}
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class GeoToolVm : ObservableObject
{
    public GeoToolVm(GeoToolDefinition definition)
    {
        Definition = definition;
    }

    public GeoToolDefinition Definition { get; }
    public GeoToolKind Kind => Definition.Kind;
    /// <summary>
    /// Translated on every read, so Definition keeps the untranslated key.
    /// </summary>
    public string Label => StringTranslate.Tr(Definition.Label);
    public string IconKey => Definition.IconKey;
    public string KeyHint => Definition.KeyHint;

    /// <summary>
    /// With steps, the tip joins the label and the first step's prompt, for example "Segment - Pick
    /// first point". The format string is translated too, so a language can reorder the parts. With
    /// no steps, the tip is just the label.
    /// </summary>
    public string Tip => Definition.Steps.Count > 0
        ? StringTranslate.Tr("{0} - {1}", StringTranslate.Tr(Definition.Label), StringTranslate.Tr(Definition.Steps[0].Prompt))
        : StringTranslate.Tr(Definition.Label);

    /// <summary>
    /// Generated observable property, set by whatever activates the tool.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;
}
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class GeoToolGroupVm : ObservableObject
{
    private readonly string _label;
    private readonly string _description;

    /// <summary>
    /// The label and description are stored untranslated and translated on each read, like
    /// GeoToolVm.Label.
    /// </summary>
    public GeoToolGroupVm(GeoToolGroupKind kind, string label, string iconKey, string description, IReadOnlyList<GeoToolVm> tools)
    {
        Kind = kind;
        _label = label;
        IconKey = iconKey;
        _description = description;
        Tools = tools;
    }

    public GeoToolGroupKind Kind { get; }
    public string Label => StringTranslate.Tr(_label);
    public string IconKey { get; }
    public string Description => StringTranslate.Tr(_description);
    public IReadOnlyList<GeoToolVm> Tools { get; }

    [ObservableProperty]
    private bool _isActive;
}
