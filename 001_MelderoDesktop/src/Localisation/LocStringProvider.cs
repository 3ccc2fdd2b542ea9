using System.Globalization;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.Localisation;

/// <summary>
/// The localisation table as an <see cref="IStringProvider"/>: a key's text with each named
/// <c>{arg}</c> filled in; an unknown key comes back as itself.
/// </summary>
public sealed class LocStringProvider : IStringProvider
{
    public string Get(string key, IReadOnlyDictionary<string, object?>? args = null, CultureInfo? culture = null)
    {
        var text = Loc.Get(key);
        if (args is null)
            return text;
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", Convert.ToString(value, culture ?? CultureInfo.CurrentCulture));
        return text;
    }
}
