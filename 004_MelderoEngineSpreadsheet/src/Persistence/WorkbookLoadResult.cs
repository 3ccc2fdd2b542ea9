using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Persistence;

/// <summary>
/// The outcome of loading a workbook.
///
/// Damage to *derived* state is absorbable, since that state can be recomputed
/// from source cells; <see cref="IntegrityWarning"/> reports it instead of
/// failing the load.
/// </summary>
public sealed record WorkbookLoadResult(
    Workbook Workbook,
    bool IntegrityWarning,
    int FormatVersion);
