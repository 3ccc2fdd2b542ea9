using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Desktop.Input;

/// <summary>A z = f(x, y) row that parsed.</summary>
public sealed class CompiledSurface
{
    internal CompiledSurface(IrExpression expression) => Expression = expression;

    public IrExpression Expression { get; }
}

/// <summary>The outcome of compiling one surface row: empty, a surface, or the error to show on the row.</summary>
public readonly record struct SurfaceParse(bool IsEmpty, bool Success, CompiledSurface? Surface, string? Error);

/// <summary>Compiles the 3D graph's z = f(x, y) rows and binds them over the Leibniz evaluator.</summary>
public sealed class GraphSurfaceEngine
{
    private readonly GraphFunctionCompiler _compiler = new();

    public SurfaceParse TryCompile(string? text)
    {
        var (empty, expr, error) = _compiler.Compile(text, "x", "y");
        return empty ? new(true, false, null, null)
            : expr is null ? new(false, false, null, error)
            : new(false, true, new CompiledSurface(expr), null);
    }

    /// <summary>f(x, y); NaN where the surface has no real value.</summary>
    public Func<double, double, double> Bind(CompiledSurface surface) =>
        _compiler.Bridge.BindSurface(surface.Expression, "x", "y");
}
