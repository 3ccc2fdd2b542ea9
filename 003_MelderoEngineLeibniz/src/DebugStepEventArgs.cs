/*
 * Immutable event payload giving debug-step handlers an IR statement and its source line, both
 * fixed at construction.
 */
using System.Numerics;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz;

public sealed class DebugStepEventArgs : EventArgs {

    public DebugStepEventArgs(IrStatement statement, int sourceLine) {
        Statement = statement;
        SourceLine = sourceLine;
    }

    public IrStatement Statement { get; }

    public int SourceLine { get; }
    }
