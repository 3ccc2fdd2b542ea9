using Meldero.Desktop.ViewModels.School.Spreadsheet;
using Meldero.Engine.Spreadsheet.Conditional;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Persistence;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Desktop.Spreadsheet;

/// <summary>Turns a <see cref="Workbook"/> into 004's document form and back, and saves or opens it.</summary>
public static class WorkbookService
{
    /// <summary>
    /// The document records a single grid size, taken from sheet 0.
    /// </summary>
    public static WorkbookDocument ToDocument(Workbook workbook)
    {
        var first = workbook.SheetAt(0);
        var document = new WorkbookDocument { Columns = first.Columns, Rows = first.Rows };
        foreach (var sheet in workbook.Sheets)
        {
            var page = new SheetDocument { Name = sheet.Name };
            for (int row = 1; row <= sheet.Rows; row++)
            {
                for (int column = 1; column <= sheet.Columns; column++)
                {
                    // Raw returns null for any content kind it does not list, so those cells are
                    // not written. A formula "A1+1" is stored as "=A1+1", and a label Total is
                    // stored as "\"Total\"".
                    var raw = Raw(sheet.GetCellContent(new CellAddress(column, row)));
                    if (raw is not null) page.Cells.Add(new CellDocument { Col = column, Row = row, Raw = raw });
                }
            }
            page.ConditionalRules.AddRange(sheet.ConditionalFormats.Rules.Select(ToDocument));
            document.Sheets.Add(page);
        }
        return document;
    }

    /// <summary>Builds the workbook; cells are set after every sheet exists so cross-sheet formulas resolve.</summary>
    public static WorkbookLoadResult FromDocument(WorkbookDocument document)
    {
        // Only a newer version is rejected; equal and older versions load. Open turns this
        // exception into Error.
        if (document.FormatVersion > WorkbookDocument.CurrentFormatVersion)
            throw new WorkbookFileFormatException($"Format version {document.FormatVersion} is newer than this program reads.");
        // A size of zero or less is raised to 1, so Columns 0 builds one column.
        var workbook = new Workbook(Math.Max(1, document.Columns), Math.Max(1, document.Rows));
        bool warning = false;
        for (int i = 0; i < document.Sheets.Count; i++)
        {
            // The workbook already holds one sheet, which is renamed only when its name differs;
            // every later sheet is added.
            if (i == 0) { if (workbook.SheetAt(0).Name != document.Sheets[0].Name) workbook.RenameSheet(workbook.SheetAt(0).Name, document.Sheets[0].Name); }
            else workbook.AddSheet(document.Sheets[i].Name);
        }
        for (int i = 0; i < document.Sheets.Count; i++)
        {
            var sheet = workbook.SheetAt(i);
            foreach (var cell in document.Sheets[i].Cells)
            {
                // A cell outside the grid, such as column 30 in a 26-column sheet, is dropped and
                // flags an integrity warning.
                if (cell.Col < 1 || cell.Col > sheet.Columns || cell.Row < 1 || cell.Row > sheet.Rows)
                {
                    warning = true;
                    continue;
                }
                sheet.SetCell(new CellAddress(cell.Col, cell.Row), cell.Raw);
            }
            foreach (var rule in document.Sheets[i].ConditionalRules)
                sheet.ConditionalFormats.AddRule(FromDocument(rule));
        }
        // The warning flag makes Open report OpenedWithWarning instead of Opened.
        return new WorkbookLoadResult(workbook, warning, document.FormatVersion);
    }

    public static WorkbookSaveOutcome Save(WorkbookFileStore store, Workbook workbook, string path)
    {
        try
        {
            // Only IO and access failures become Error; any other exception reaches the caller.
            store.Write(path, ToDocument(workbook));
            return WorkbookSaveOutcome.Saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return WorkbookSaveOutcome.Error;
        }
    }

    public static (WorkbookOpenOutcome Outcome, WorkbookLoadResult? Result) Open(WorkbookFileStore store, string path)
    {
        try
        {
            // ArgumentException and InvalidOperationException raised while reading or rebuilding
            // also map to Error with a null result.
            var result = FromDocument(store.Read(path));
            return (result.IntegrityWarning ? WorkbookOpenOutcome.OpenedWithWarning : WorkbookOpenOutcome.Opened, result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WorkbookFileFormatException
            or ArgumentException or InvalidOperationException)
        {
            return (WorkbookOpenOutcome.Error, null);
        }
    }

    /// <summary>
    /// Comparison, Value1 and Format are kept only for threshold rules. Other rule types leave them
    /// null, and the store's JSON settings then omit them.
    /// </summary>
    private static ConditionalRuleDocument ToDocument(ConditionalRule rule) => new()
    {
        Id = rule.Id,
        Type = rule.Type,
        Scope = rule.Scope.ToA1(),
        Priority = rule.Priority,
        Comparison = rule.Type == ConditionalRuleType.Threshold ? rule.Comparison : null,
        Value1 = rule.Type == ConditionalRuleType.Threshold ? ToDocument(rule.Value1) : null,
        Value2 = rule.Value2 is { } second ? ToDocument(second) : null,
        Format = rule.Type == ConditionalRuleType.Threshold ? rule.Format : null,
        ScalePoints = rule.ScalePoints?.ToList(),
        DataBar = rule.DataBar,
    };

    private static RuleValueDocument ToDocument(RuleValue value) => value.IsCellReference
        ? new RuleValueDocument { IsCellReference = true, Cell = value.Cell.ToA1() }
        : new RuleValueDocument { Literal = value.Literal };

    /// <summary>
    /// A reference with no cell becomes an empty reference, and a missing literal becomes 0.
    /// </summary>
    private static RuleValue FromDocument(RuleValueDocument value)
        => value.IsCellReference ? RuleValue.Reference(value.Cell ?? string.Empty) : RuleValue.Number(value.Literal ?? 0m);

    private static ConditionalRule FromDocument(ConditionalRuleDocument rule)
    {
        // Any type other than DataBar or ColorScale is rebuilt as a threshold rule. Missing parts
        // get defaults: GreaterThan, a Number(0) first value and CellFormat.None, or an auto green
        // bar for data bars.
        var scope = CellRange.Parse(rule.Scope);
        return rule.Type switch
        {
            ConditionalRuleType.DataBar => ConditionalRule.DataBarRule(scope, rule.DataBar ?? DataBarConfig.Auto(RgbColor.Green), rule.Priority, rule.Id),
            ConditionalRuleType.ColorScale => ConditionalRule.ColorScale(scope, rule.ScalePoints ?? [], rule.Priority, rule.Id),
            _ => ConditionalRule.Threshold(scope, rule.Comparison ?? ThresholdComparison.GreaterThan,
                FromDocument(rule.Value1 ?? new RuleValueDocument()), rule.Format ?? CellFormat.None,
                rule.Value2 is { } second ? FromDocument(second) : null, rule.Priority, rule.Id),
        };
    }

    private static string? Raw(CellContent content) => content switch
    {
        CellContent.FormulaContent f => "=" + f.RawText,
        CellContent.ConstantContent c => c.RawInput,
        CellContent.TextContent t => "\"" + t.Label + "\"",
        _ => null,
    };
}
