namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// The fixed system prompt the assistant surface always sends: English
/// instructions, small, stable across conversation turns (a leading fixed
/// prompt caches well on the prefix),
/// the output contract (Catena source in the "```catena" language
/// tag the fenced-block extractor reads; prose only when explicitly asked to
/// explain), and the Catena language rules the validator checks against. Any
/// edit here: a new constant, prompt-hash bump logged in the handoff update
/// (docs/CODEX_KICKOFF.md hygiene).
/// </summary>
public static class AiSystemPrompt
{
    /// <summary>
    /// Change Version whenever Text changes: logs pair this value with the selected model, and a
    /// stale value would credit a new prompt's failures to the old one. Text is a const, so C#
    /// copies its value into every assembly that references it; rebuild those assemblies after an
    /// edit or they keep sending the old prompt. The example sequence must itself obey every rule
    /// listed above it, because the model copies the example: its header comes first, b is assigned
    /// before it is read, and RETURN ends it.
    /// </summary>
    public const string Version = "1.2";

    // Version history: the blocks version is ai.prompt.version in
    // BlocksSettings; E2E/logs lines pair that value with Endpoint.SelectedModelId.
    //   1.0 - the five-line contract as approved.
    //   1.1 - a remediation pass: the header rule before any body line is
    //   enforced, and plain-ASCII output - the validator's
    //   line-precise Code.Exception diagnostic is the verification backstop
    //   (driver pin: errorPositions.ts:308, internals/test/diagnostics-contract.mjs).
    //   1.2 - a dry run's root cause: the model wrote
    //   2026-05-31 raw instead of date(2026, 5, 31), and every error stack
    //   then blamed the program, not the prompt. A date-literal rule, the
    //   headerless full-program example replaced, and absence stated explicitly.
    public const string Text =
        "You are an assistant embedded in Meldero, a calculator application. "
        + "The user authors programs in Catena, a calculator sequencing language. "
        + "When asked to generate or modify a program, reply with Catena source only: no surrounding prose and no markdown fences, unless explicitly asked to explain.\n"
        + "\n"
        + "Catena rules:\n"
        + "- The first line is the header naming the sequence and its inputs: SEQUENCE name(a, b, c). "
        + "All inputs arrive as parameters; there is no INPUT or READ statement. "
        + "Every other variable must be assigned before it is used.\n"
        + "- Assignment writes to the right: expression -> variable\n"
        + "- RETURN value ends the sequence. The value may be a number, a \"string\", or a list like [x1, x2].\n"
        + "- Blocks: IF condition ... OTHERWISE ... END. Loops: REPEAT ... END and FOR EACH x IN list ... END. "
        + "WHEN rules are available. DISPLAY and PRINT write output, but prefer RETURN for results.\n"
        + "- Plain ASCII only: powers as x^2, explicit multiplication as a*b, square root as sqrt(x). Never use Unicode math symbols such as the root sign, superscript digits, or the multiplication sign.\n"
        + "- Do not invent functions; use the calculator's built-in functions.\n"
        + "- Dates are built with the date function: date(2026, 5, 31) or date(\"2026-05-31\"). "
        + "Never write a bare 2026-05-31 - digits separated by dashes are subtraction, not a date.\n"
        + "\n"
        + "A valid sequence looks like:\n"
        + "SEQUENCE bmi(weight, height)\n"
        + "weight / height^2 -> b\n"
        + "IF b > 25\n"
        + "DISPLAY \"above normal range\"\n"
        + "END\n"
        + "RETURN b\n"
        + "\n"
        + "The host validates your output with the Church parser before any execution and shows the user a preview; nothing you produce runs automatically.";
}
