using System.Globalization;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church.Ast;

namespace Meldero.Language.Church;

public enum Severity
{
    Warn,
    Error,
}

/// <summary>Which output statement a <see cref="OutputStmt"/> is.</summary>
public enum OutputKind
{
    Display,
    Print,
    Out,
}

/// <summary>Source text to syntax tree.</summary>
public interface IParser
{
    CalcDocument Parse(string source, ParseOptions options);
}

/// <summary>Semantic checks over a parsed document.</summary>
public interface IValidator
{
    ValidationResult Validate(CalcDocument doc, ValidationContext ctx);
}

/// <summary>Syntax tree to Leibniz IR, as an object or as JSON.</summary>
public interface IEmitter
{
    void Emit(CalcDocument doc, TextWriter dest, EmitOptions options);

    IrDocument EmitToObject(CalcDocument doc, EmitOptions options);
}

/// <summary>Syntax tree back to Church source.</summary>
public interface IRoundTripper
{
    string RoundTrip(CalcDocument doc, RoundTripOptions options);
}

/// <summary>Function look-up against the engine's registry.</summary>
public interface ILookup
{
    FunctionDescriptor? FindFunction(string name);
}

/// <summary>Phrase-to-identifier bindings (see <see cref="PhraseBindings.PhraseBindingTable"/>).</summary>
public interface IPhraseBindings
{
    bool IsAmbiguous(string phrase);

    IEnumerable<PhraseBindings.PhraseBinding> Enumerate();
}

public sealed class ParseOptions
{
    /// <summary>Extra word aliases applied by the normalizer before lexing.</summary>
    public IReadOnlyDictionary<string, string>? UserAliases { get; init; }

    /// <summary>When set, identifiers bound to an ambiguous phrase get W4001.</summary>
    public IPhraseBindings? PhraseBindings { get; init; }
}

public sealed class EmitOptions
{
    public IPhraseBindings? PhraseBindings { get; init; }

    public bool PrettyPrint { get; init; }
}

public sealed class RoundTripOptions
{
    public static RoundTripOptions Default { get; } = new();

    /// <summary>Write identifiers in their bound phrase spelling.</summary>
    public bool RenderPhraseBindings { get; init; }

    public IPhraseBindings? PhraseBindings { get; init; }
}

public sealed class ValidationOptions
{
    public bool AllowBagPropertyAccess { get; init; }
}

/// <summary>
/// What the validator checks names against. A null registry, unit registry, connector map or
/// sequence scope switches that check off.
/// </summary>
public sealed class ValidationContext
{
    public ValidationOptions Options { get; init; } = new();

    public IFunctionRegistry? Functions { get; init; }

    public IUnitRegistry? Units { get; init; }

    /// <summary>Connector name to the function names it offers.</summary>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>>? Connectors { get; init; }

    /// <summary>Names of the sequences a CALL may reach.</summary>
    public IReadOnlySet<string>? SequenceScope { get; init; }

    /// <summary>An unknown sequence is only a warning (the scope may be incomplete).</summary>
    public bool PartialScopeMode { get; init; }

    /// <summary>Functions the current mode allows; others give W4002.</summary>
    public IReadOnlySet<string>? ModeFunctions { get; init; }

    public string? Mode { get; init; }
}

/// <summary>The document and every diagnostic, parse ones first.</summary>
public sealed record ValidationResult(CalcDocument Document, IReadOnlyList<Diagnostic> Diagnostics)
{
    public bool HasErrors => Diagnostics.Any(d => d.IsError);
}

/// <summary>Accepted values of the settable ESET knobs (<see cref="Tokenizer.ReservedWords.ESetSettings"/>).</summary>
public static class ESetCatalog
{
    public static bool IsValidValue(string setting, string value) => setting.ToUpperInvariant() switch
    {
        "ROUNDING" => Enum.TryParse<Meldero.Engine.Leibniz.Display.RoundingMode>(value, ignoreCase: true, out _),
        "DATEINT" or "STRONGTYPE" or "OFFLINE" => value.ToUpperInvariant() is "TRUE" or "FALSE",
        "ANSDEPTH" or "MAXLOOP" or "MAXDEPTH" => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0,
        "LOCALE" => IsCulture(value),
        _ => false,
    };

    private static bool IsCulture(string name)
    {
        try
        {
            return CultureInfo.GetCultureInfo(name, predefinedOnly: true).Name.Length > 0;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }
}
