using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.Localisation;

/// <summary>
/// Translates user-facing text. The English text is the key; only English ships, so every
/// language falls back to it.
/// </summary>
public static class StringTranslate
{
    /// <summary>Returns the text for the current language, with <paramref name="args"/> formatted in.</summary>
    public static string Tr(string english, params object?[] args)
        => args.Length == 0 ? english : string.Format(CultureInfo.CurrentCulture, english, args);
}

/// <summary>The current language and the dotted-key table behind <see cref="LocExtension"/>.</summary>
public static class Loc
{
    /// <summary>Raised after the language changes.</summary>
    public static event EventHandler? CultureChanged;

    /// <summary>The text for a dotted key, with <paramref name="args"/> formatted in; an unknown key shows as itself.</summary>
    public static string Get(string key, params object?[] args)
        => EnglishStrings.Table.TryGetValue(key, out var english) ? StringTranslate.Tr(english, args) : key;
}

/// <summary>An ObservableObject whose text properties are read again after a language change.</summary>
public abstract class LocalizedObservableObject : ObservableObject
{
    protected LocalizedObservableObject()
    {
        // A static event holds each instance; these objects live as long as their screen.
        Loc.CultureChanged += (_, _) => OnPropertyChanged(string.Empty);
    }
}
