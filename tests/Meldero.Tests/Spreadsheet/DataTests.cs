using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Charts;
using Meldero.Engine.Spreadsheet.Conditional;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Persistence;
using Meldero.Engine.Spreadsheet.Recalc;
using Xunit;

namespace Meldero.Tests.Spreadsheet;

public class DataTests
{
    [Fact]
    public void CsvExportAndImportRoundTripAQuotedDelimiter()
    {
        var sheet = new SheetModel(3, 3);
        sheet.SetCell("A1", "1.5");
        sheet.SetCell("B1", "\"a,b\"");
        sheet.SetCell("A2", "=A1*2");
        string csv = CsvExporter.Export(sheet);
        Assert.Equal("1.5,\"a,b\"\r\n3,\r\n", csv);

        var copy = new SheetModel(3, 3);
        Assert.Equal(3, CsvImporter.Import(copy, csv));
        Assert.Equal("a,b", copy.GetCellValue(CellAddress.Parse("B1")).AsText);
        Assert.Equal(csv, CsvExporter.Export(copy));
    }

    [Fact]
    public void ChartsHistogramAndConditionalRulesReadTheSheet()
    {
        var sheet = new SheetModel(3, 5);
        for (int row = 1; row <= 4; row++)
        {
            sheet.SetCell($"A{row}", row.ToString());
            sheet.SetCell($"B{row}", (row * 10).ToString());
        }

        ResolvedDataset xy = ChartDatasetResolver.Resolve(ChartBinding.Create(CellRange.Parse("A1:B4"), ChartType.Scatter), sheet);
        Assert.Equal(4, xy.YSeries!.Value.AsBag.Count);
        ResolvedDataset histogram = ChartDatasetResolver.Resolve(
            ChartBinding.Create(CellRange.Parse("A1:A4"), ChartType.Histogram, HistogramOptions.WithBinCount(2)), sheet);
        Assert.Equal([2, 2], histogram.Bins!.Select(b => b.Count));

        var scope = CellRange.Parse("B1:B4");
        sheet.ConditionalFormats.AddRule(ConditionalRule.Threshold(
            scope, ThresholdComparison.GreaterThan, RuleValue.Number(25), CellFormat.WithFill(RgbColor.Red)));
        sheet.ConditionalFormats.AddRule(ConditionalRule.DataBarRule(scope, DataBarConfig.Fixed(RgbColor.Green, 0, 40)));
        Assert.Equal([ConditionalVerdictKind.BarFraction], sheet.ConditionalFormats.GetVerdicts("B2").Select(v => v.Kind));
        IReadOnlyList<ConditionalVerdict> b3 = sheet.ConditionalFormats.GetVerdicts("B3");
        Assert.Contains(b3, v => v.Kind == ConditionalVerdictKind.ThresholdMatch);
        Assert.Equal(0.75m, b3.Single(v => v.Kind == ConditionalVerdictKind.BarFraction).Fraction);
    }
}
