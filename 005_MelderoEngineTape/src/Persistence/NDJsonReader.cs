/*
 * Rebuilds a session's entries from a .cast stream, one line per record, folding each record into
 * a dictionary keyed by entry id and a list of first-seen order. Entries insert or overwrite,
 * edits patch the stored entry through its JSON form, deletes drop it, and the last meta read
 * wins. Problems become diagnostics instead of exceptions.
 */
using System.Text;

using Meldero.Engine.Tape.Session;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// Streaming <c>.cast</c> reader: replays meta + entries, honours edits and
/// deletes, and reports a missing clean-close marker as a crash-recovery
/// candidate.
/// </summary>
public static class NDJsonReader
{
    /// <summary>
    /// Reads a <c>.cast</c> stream. Missing close is reported, not fatal; the
    /// read still returns every complete record found. Malformed records are
    /// skipped (and reported) rather than tearing the whole tape down.
    /// </summary>
    public static TapeReadResult Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var diagnostics = new List<TapeReadDiagnostic>();
        TapeMetaRecord? meta = null;
        // byId holds each id's current record, and insertionOrder fixes output order by an id's
        // first appearance.
        var insertionOrder = new List<TapeEntryId>();
        var byId = new Dictionary<TapeEntryId, TapeEntryRecord>();
        // Any later entry, edit or delete resets sawClose, so a close counts only when none
        // follows it; meta does not reset it.
        var sawClose = false;
        var sawDelete = false;

        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var physicalLine = 0;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank lines are skipped but still counted, so diagnostic line numbers match the
            // file.
            physicalLine++;
            var trimmed = line.Replace("\r", string.Empty);
            if (trimmed.Length == 0)
            {
                continue;
            }

            CastRecord record;
            // Only JSON, format and patch errors skip a line, and any other exception ends the
            // read.
            try
            {
                record = CastJson.DeserializeRecord(trimmed);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or JsonPatchException)
            {
                diagnostics.Add(new TapeReadDiagnostic(
                    TapeReadDiagnosticKind.MalformedRecord,
                    physicalLine,
                    $"Skipped malformed record: {ex.Message}"));
                continue;
            }

            switch (record)
            {
                case TapeMetaRecord m:
                    meta = m;
                    break;
                // A repeated id keeps its position but takes the newer content, and an id deleted
                // earlier rejoins at the end.
                case TapeEntryRecord entry:
                    if (!byId.ContainsKey(entry.Id))
                    {
                        insertionOrder.Add(entry.Id);
                    }
                    byId[entry.Id] = entry;
                    sawClose = false;
                    break;
                case TapeEditRecord edit:
                    ApplyEdit(edit, byId, diagnostics, physicalLine);
                    sawClose = false;
                    break;
                case TapeDeleteRecord delete:
                    if (byId.Remove(delete.TargetId))
                    {
                        insertionOrder.Remove(delete.TargetId);
                        sawDelete = true;
                    }
                    else
                    {
                        diagnostics.Add(new TapeReadDiagnostic(
                            TapeReadDiagnosticKind.DanglingDelete,
                            physicalLine,
                            $"Delete targets unknown record '{delete.TargetId}'; skipped."));
                    }
                    sawClose = false;
                    break;
                case TapeCloseRecord:
                    sawClose = true;
                    break;
            }
        }

        if (!sawClose)
        {
            diagnostics.Add(new TapeReadDiagnostic(
                TapeReadDiagnosticKind.UncleanClose,
                0,
                "Session has no clean close record; crash-recovery candidate."));
        }

        // When records were deleted, renumber the surviving records' positions.
        var ordered = insertionOrder.Select(id => byId[id]).ToList();
        // Only after a delete are positions rewritten on the returned records: entries A, B, C
        // with B deleted give A=1 and C=2.
        if (sawDelete)
        {
            for (var i = 0; i < ordered.Count; i++)
            {
                ordered[i].LineNumber = i + 1;
            }
        }

        return new TapeReadResult(meta, ordered, sawClose, diagnostics);
    }

    private static void ApplyEdit(
        TapeEditRecord edit,
        Dictionary<TapeEntryId, TapeEntryRecord> byId,
        List<TapeReadDiagnostic> diagnostics,
        int physicalLine)
    {
        // An edit for a deleted or not-yet-seen id is only reported.
        if (!byId.TryGetValue(edit.TargetId, out var target))
        {
            diagnostics.Add(new TapeReadDiagnostic(
                TapeReadDiagnosticKind.DanglingEdit,
                physicalLine,
                $"Edit targets unknown record '{edit.TargetId}'; skipped."));
            return;
        }

        try
        {
            // The patch's pointers address the record's serialised member names, so the record
            // goes through JSON with the shared serializer.
            var live = JObject.FromObject(target, CastJson.SharedSerializer);
            var patched = edit.Patch.Apply(live) as JObject
                ?? throw new JsonPatchException("Edit patch did not yield an object.");
            var rebuilt = patched.ToObject<TapeEntryRecord>(CastJson.SharedSerializer)
                ?? throw new JsonPatchException("Patched record deserialised to null.");
            // The result is stored under the edit's target id and keeps its place in
            // insertionOrder.
            byId[edit.TargetId] = rebuilt;
        }
        catch (Exception ex) when (ex is JsonPatchException or JsonException)
        {
            // A failed patch keeps the original record rather than destroying it.
            diagnostics.Add(new TapeReadDiagnostic(
                TapeReadDiagnosticKind.PatchFailed,
                physicalLine,
                $"Edit patch failed for '{edit.TargetId}': {ex.Message}; original kept."));
        }
    }
}
