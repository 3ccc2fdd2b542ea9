namespace Meldero.Desktop.Localisation;

/// <summary>The English text of each dotted key that the joined screens use.</summary>
internal static class EnglishStrings
{
    public static readonly IReadOnlyDictionary<string, string> Table = new Dictionary<string, string>
    {
        ["shell.mode.later"] = "{0} mode arrives in a later version.",
        ["disp.simple.gt"] = "GT",
        ["disp.simple.items"] = "ITEMS",
        ["tape.docked.title"] = "TAPE",
        ["tape.docked.expand"] = "Expand tape",
        ["engineer.calc.linePlaceholder"] = "Type an expression, Enter evaluates",
        ["engineer.calc.variables"] = "VARIABLES",
        ["engineer.calc.store"] = "Store Ans",
        ["engineer.calc.history"] = "HISTORY",
        ["engineer.constants.title"] = "Constants",
        ["engineer.constants.subtitle"] = "Click a card to insert its name",
        ["engineer.constants.searchPlaceholder"] = "Search constants",
        ["engineer.constants.insertTip"] = "Insert into the calculator",
    };
}
