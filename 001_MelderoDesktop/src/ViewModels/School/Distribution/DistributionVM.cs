namespace Meldero.Desktop.ViewModels.School.Distribution;

using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.ViewModels;

/// <summary>Parametre de distribution: libelle et valeur par defaut.</summary>
public sealed record DistParam(string Label, decimal Default);

/// <summary>Definition de distribution: libelle affiche, cle, nature, parametres.</summary>
public sealed record DistDefinition(string Name, string Key, bool Continuous, IReadOnlyList<DistParam> Parameters);

/// <summary>Distribution de la liste de selection, avec sa case a cocher.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class DistItem : ObservableObject
{
    public DistItem(DistDefinition definition)
    {
        Definition = definition;
    }

    public DistDefinition Definition { get; }
    /// <summary>
    /// Name and Continuous read through the immutable Definition, so they never need change
    /// notification.
    /// </summary>
    public string Name => Definition.Name;
    public bool Continuous => Definition.Continuous;
    /// <summary>
    /// Selection is the only state of an item that can change, so it is the only observable
    /// property.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>Groupe de la liste de selection.</summary>
public sealed record DistGroup(string Label, IReadOnlyList<DistItem> Items);

/// <summary>Ligne de tableau: valeur d'entree et resultat formate.</summary>
public sealed record DistResultRow(string Input, string Result);

/// <summary>Variable simple exposee a la trace: nom, indice, valeur.</summary>
public sealed record DistVariable(string Name, string Sub, string Value);

/// <summary>Ligne du panneau des calculs en cours: operation et valeur.</summary>
public sealed record DistWorkingRow(string Op, string Value);

/// <summary>Segment de trace avec accent de couleur.</summary>
public sealed record TraceSegment(string Text, bool Accent);
