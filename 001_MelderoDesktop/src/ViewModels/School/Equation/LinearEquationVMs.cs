namespace Meldero.Desktop.ViewModels.School.Equation;

using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Cellule de la matrice: ligne, colonne, texte editable, colonne augmentee.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class LinearCellVm : ObservableObject
{
    public LinearCellVm(int row, int col, string text, bool isAugment)
    {
        Row = row;
        Col = col;
        _text = text;
        IsAugment = isAugment;
    }

    public int Row { get; }
    public int Col { get; }
    public bool IsAugment { get; }

    [ObservableProperty]
    private string _text;

    /// <summary>
    /// IsNegative is derived from Text, so it must be re-announced whenever Text changes, or bound
    /// styles keep showing the old sign.
    /// </summary>
    partial void OnTextChanged(string value) => OnPropertyChanged(nameof(IsNegative));

    /// <summary>Style negatif: le glyphe −.</summary>
    public bool IsNegative => Text.StartsWith('−') || Text.StartsWith('-');

    /// <summary>Ecrit la valeur courante au format canonique de la page.</summary>
    public void SetValue(decimal value)
    {
        // Whole values print without decimals and others with up to six, so 4.00 gives "4" and
        // -2.5 gives "−2.5".
        var text = value == Math.Truncate(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.######", CultureInfo.InvariantCulture);
        // The page shows the typographic minus, and IsNegative accepts both glyphs, so typed
        // hyphens still style as negative.
        Text = text.Replace('-', '−');
    }
}

/// <summary>Equation saisie, avec son rang.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class LinearTypedLineVm : ObservableObject
{
    public LinearTypedLineVm(string text)
    {
        _text = text;
    }

    [ObservableProperty]
    private string _text;

    /// <summary>
    /// Plain property: assigning it raises no change notification, so bound views do not refresh on
    /// their own.
    /// </summary>
    public int Ordinal { get; set; }
}

/// <summary>Une ligne de parametre: son expression.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed class LinearParamRowVm
{
    public LinearParamRowVm(string expression)
    {
        Expression = expression;
    }

    public string Expression { get; }
}
