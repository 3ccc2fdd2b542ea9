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
        ["engineer.matrix.title"] = "Matrix",
        ["engineer.matrix.swap"] = "A ⇄ B",
        ["engineer.matrix.target"] = "Target",
        ["engineer.matrix.properties"] = "PROPERTIES",
        ["engineer.matrix.transform"] = "TRANSFORM",
        ["engineer.matrix.aAndB"] = "A AND B",
        ["engineer.matrix.decompositions"] = "DECOMPOSITIONS",
        ["engineer.matrix.spectral"] = "SPECTRAL",
        ["engineer.matrix.results"] = "RESULTS",
        ["engineer.matrix.clearResults"] = "Clear",
        ["engineer.matrix.identity"] = "Identity",
        ["engineer.matrix.zeros"] = "Zeros",
        ["engineer.matrix.fillK"] = "Fill k",
        ["engineer.matrix.rows"] = "Rows",
        ["engineer.matrix.cols"] = "Cols",
        ["engineer.matrix.useAsA"] = "Use as A",
        ["engineer.matrix.useAsB"] = "Use as B",
    };
}
