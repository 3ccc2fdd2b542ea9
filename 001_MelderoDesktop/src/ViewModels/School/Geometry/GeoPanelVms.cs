using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Controls.Geometry;
namespace Meldero.Desktop.ViewModels.School.Geometry;

/// <summary>One row of the measurements table.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class GeoMeasurementRowVm : ObservableObject
{
    /// <summary>
    /// Value is the only observable text, so a row's reading can change while its label, hue and
    /// field stay fixed.
    /// </summary>
    public GeoMeasurementRowVm(string label, string value, bool isPrimary, GeoHueRole hue, GeoMeasureField field, IReadOnlyList<int> objectIds)
    {
        Label = label;
        Value = value;
        IsPrimary = isPrimary;
        Hue = hue;
        Field = field;
        // Stored as given; a subset row carries only its own ids.
        ObjectIds = objectIds;
    }

    public string Label { get; }
    public bool IsPrimary { get; }
    public GeoHueRole Hue { get; }
    public GeoMeasureField Field { get; }
    /// <summary>Arguments of the Measure call that pins this row, so a subset row pins its own objects.</summary>
    public IReadOnlyList<int> ObjectIds { get; }

    [ObservableProperty]
    private string _value;

    /// <summary>
    /// Pin state belongs to the row; pinning uses Field with ObjectIds.
    /// </summary>
    [ObservableProperty]
    private bool _isPinned;
}

/// <summary>
/// One object row: the object's name, its type glyph, and the operation that determines it. Selection and
/// visibility live here as row state.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class GeoObjectRowVm : ObservableObject
{
    /// <summary>
    /// An undefined row still has an id, label and glyph, only no location.
    /// </summary>
    public GeoObjectRowVm(int id, string label, string typeGlyph, string dependency, GeoHueRole hue, bool isUndefined)
    {
        Id = id;
        Label = label;
        TypeGlyph = typeGlyph;
        Dependency = dependency;
        Hue = hue;
        IsUndefined = isUndefined;
    }

    public int Id { get; }
    public string Label { get; }
    public string TypeGlyph { get; }

    /// <summary>Blank for a sketched point.</summary>
    public string Dependency { get; }
    public GeoHueRole Hue { get; }

    /// <summary>Coincident parallels: the object exists as a symbol with no location.</summary>
    public bool IsUndefined { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// New rows start shown and unselected.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible = true;
}

/// <summary>One saved transform: applies to what is picked, and records the step.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class GeoSavedTransformVm : ObservableObject
{
    public GeoSavedTransformVm(int transformId, string label, string description)
    {
        TransformId = transformId;
        Label = label;
        Description = description;
    }

    public int TransformId { get; }
    public string Label { get; }
    public string Description { get; }

    /// <summary>
    /// Tracks whether this transform is the armed one waiting to apply to the pick.
    /// </summary>
    [ObservableProperty]
    private bool _isArmed;
}

/// <summary>One entry in the construction timeline, newest last.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class GeoStepVm : ObservableObject
{
    /// <summary>
    /// ObjectId refers to the GeoObjectRowVm Id the step created; Index is its position in the
    /// timeline.
    /// </summary>
    public GeoStepVm(int index, int objectId, string caption)
    {
        Index = index;
        ObjectId = objectId;
        Caption = caption;
    }

    public int Index { get; }
    public int ObjectId { get; }
    public string Caption { get; }

    /// <summary>
    /// Marks the step the timeline currently sits on.
    /// </summary>
    [ObservableProperty]
    private bool _isCurrent;
}
