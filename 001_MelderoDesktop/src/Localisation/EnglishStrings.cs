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
        ["school.dist.title"] = "Distribution",
        ["school.dist.modeVariable"] = "Variable",
        ["school.dist.modeList"] = "List",
        ["school.dist.formPd"] = "PD",
        ["school.dist.formCd"] = "CD",
        ["school.dist.formInverse"] = "Inverse",
        ["school.dist.parameters"] = "PARAMETERS",
        ["school.dist.pasteColumn"] = "Paste or type a column of values",
        ["school.dist.result"] = "RESULT",
        ["school.dist.resultColumn"] = "RESULTS",
        ["school.dist.footer"] = "Values from Leibniz's distributions",
        ["school.dist.variablesHeader"] = "VARIABLES",
        ["school.dist.showWorkingHeader"] = "SHOW WORKING",
    };
}
