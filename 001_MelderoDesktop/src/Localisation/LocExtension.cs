using Avalonia.Data;

namespace Meldero.Desktop.Localisation;

/// <summary>
/// <c>{loc:Loc dotted.key}</c>: the key's text, bound so that it follows a language change.
/// </summary>
public sealed class LocExtension
{
    public LocExtension(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public object ProvideValue(IServiceProvider serviceProvider)
        => new ReflectionBinding(nameof(LocSource.Text)) { Source = new LocSource(Key), Mode = BindingMode.OneWay };

    /// <summary>One key's text, re-raised on each language change.</summary>
    private sealed class LocSource(string key) : LocalizedObservableObject
    {
        public string Text => Loc.Get(key);
    }
}
