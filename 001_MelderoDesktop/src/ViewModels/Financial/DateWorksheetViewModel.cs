/*
 * Finds the days between two dates on the chosen basis, or finds one date from the other date and
 * a day count. The solve mode picks the unknown field. Solve parses only the two known fields,
 * writes the answer back into the unknown one and fills the shared result card. Day differences
 * are counted locally by DaysBetween, while date shifts go to the engine with the same basis.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>
/// Two dates and the days between them (DBD) by a day count: solves DBD, or a date from the other
/// date and DBD through the engine's <c>date_from_dbd</c>.
/// </summary>
public sealed partial class DateWorksheetViewModel(FinancialFunctionRegistry functions) : FinancialWorksheetViewModel(functions)
{
    public enum Field { Dt1, Dt2, Dbd }

    public IReadOnlyList<string> DayCounts { get; } = ["ACT", "30/360"];

    [ObservableProperty] private string _selectedDayCount = "ACT";
    [ObservableProperty] private string _dt1Text = string.Empty;
    [ObservableProperty] private string _dt2Text = string.Empty;
    [ObservableProperty] private string _dbdText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SolveDt1), nameof(SolveDt2), nameof(SolveDbd))]
    private Field _solveField = Field.Dbd;

    public bool SolveDt1 => SolveField == Field.Dt1;
    public bool SolveDt2 => SolveField == Field.Dt2;
    public bool SolveDbd => SolveField == Field.Dbd;

    [RelayCommand] private void SetSolveDt1() => SolveField = Field.Dt1;
    [RelayCommand] private void SetSolveDt2() => SolveField = Field.Dt2;
    [RelayCommand] private void SetSolveDbd() => SolveField = Field.Dbd;

    /// <summary>Days from one date to another: actual days, or the US 30/360 month-end rules.</summary>
    public static int DaysBetween(DateOnly from, DateOnly to, string dayCount)
    {
        // Any basis other than "30/360" counts actual days as the DayNumber difference, which is
        // negative when to is before from.
        if (dayCount != "30/360")
            return to.DayNumber - from.DayNumber;
        static bool FebEnd(DateOnly d) => d.Month == 2 && d.Day == DateTime.DaysInMonth(d.Year, 2);
        int d1 = from.Day, d2 = to.Day;
        // The February month-end rules run before the 31st rules, so a start at the end of
        // February counts as day 30; e.g. 2023-02-28 to 2023-03-31 sets d1 to 30, then d2 to 30,
        // giving 30 days.
        if (FebEnd(from) && FebEnd(to)) d2 = 30;
        if (FebEnd(from)) d1 = 30;
        if (d2 == 31 && d1 >= 30) d2 = 30;
        if (d1 == 31) d1 = 30;
        // Example: 2024-01-31 to 2024-03-31 sets both days to 30, giving 0·360 + 2·30 + 0 = 60.
        return (to.Year - from.Year) * 360 + (to.Month - from.Month) * 30 + (d2 - d1);
    }

    protected override void Solve()
    {
        switch (SolveField)
        {
            case Field.Dbd:
                var days = DaysBetween(Date(Dt1Text, "DT1"), Date(Dt2Text, "DT2"), SelectedDayCount);
                DbdText = days.ToString();
                ShowResult(Loc.Get("financial.date.dbdResult"), days.ToString(), Loc.Get("financial.date.meta", SelectedDayCount));
                break;
            case Field.Dt2:
                var dt2 = DateFrom(Date(Dt1Text, "DT1"), Number(DbdText, "DBD"));
                Dt2Text = FinancialText.DateText(dt2);
                ShowResult(Loc.Get("financial.date.dt2Result"), Dt2Text, dt2.DayOfWeek.ToString());
                break;
            default:
                // DT1 is found by stepping back from DT2, so the DBD value is negated before the
                // engine call.
                var dt1 = DateFrom(Date(Dt2Text, "DT2"), -Number(DbdText, "DBD"));
                Dt1Text = FinancialText.DateText(dt1);
                ShowResult(Loc.Get("financial.date.dt1Result"), Dt1Text, dt1.DayOfWeek.ToString());
                break;
        }
    }

    /// <summary>
    /// The reference date goes to the engine as midnight UTC, and only the date part of the answer
    /// is kept.
    /// </summary>
    private DateOnly DateFrom(DateOnly reference, decimal days)
        => DateOnly.FromDateTime(Call("date_from_dbd", FinancialText.DateValue(reference), Value.Decimal(days), Value.Text(SelectedDayCount)).AsDate.Date);
}
