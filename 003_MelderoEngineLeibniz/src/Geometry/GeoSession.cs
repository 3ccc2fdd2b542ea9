/*
 * Keeps an undo and redo history for a GeoScene by storing whole serialized snapshots on two
 * stacks. Checkpoint and BeginDrag push the current scene and clear the redo stack. Undo and Redo
 * push the current state onto the opposite stack and rebuild Scene from the popped snapshot, using
 * the session's tolerance and evaluator.
 */
using Meldero.Engine.Connectors;

namespace Meldero.Engine.Leibniz.Geometry;

public sealed class GeoSession
{
    private readonly GeoTolerance _tolerance;
    private IGeoExpressionEvaluator _expressionEvaluator;
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();
    /// <summary>
    /// While set, Checkpoint does nothing, so every DragTo after BeginDrag shares the single
    /// snapshot taken there.
    /// </summary>
    private bool _inDrag;

    public GeoSession(GeoTolerance? tolerance = null, IGeoExpressionEvaluator? expressionEvaluator = null)
    {
        _tolerance = tolerance ?? GeoTolerance.Default;
        _expressionEvaluator = expressionEvaluator ?? NullGeoExpressionEvaluator.Instance;
        Scene = new GeoScene(_tolerance, _expressionEvaluator);
    }

    public GeoScene Scene { get; private set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public IGeoExpressionEvaluator ExpressionEvaluator
    {
        get => _expressionEvaluator;
        set
        {
            // A null value falls back to the null evaluator and is passed to the current scene;
            // restored scenes receive it through Restore.
            _expressionEvaluator = value ?? NullGeoExpressionEvaluator.Instance;
            Scene.ExpressionEvaluator = _expressionEvaluator;
        }
    }

    public void Checkpoint()
    {
        if (_inDrag) return;
        _undo.Push(GeoSerialization.Serialize(Scene));
        _redo.Clear();
    }

    public void BeginDrag()
    {
        if (_inDrag) return;
        _undo.Push(GeoSerialization.Serialize(Scene));
        _redo.Clear();
        _inDrag = true;
    }

    public EngineResult<bool> DragTo(int id, GeoVec2 coords)
    {
        // Without BeginDrag, each call takes its own snapshot, so each move becomes a separate
        // undo step.
        if (!_inDrag) Checkpoint();
        return Scene.Drag(id, coords);
    }

    public void EndDrag() => _inDrag = false;

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        // The current scene goes onto the redo stack before it is replaced, so Redo can return to
        // it.
        _redo.Push(GeoSerialization.Serialize(Scene));
        Restore(_undo.Pop());
        // Any drag in progress ends here, so the next DragTo takes a fresh snapshot.
        _inDrag = false;
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        _undo.Push(GeoSerialization.Serialize(Scene));
        Restore(_redo.Pop());
        _inDrag = false;
        return true;
    }

    private void Restore(string snapshot)
    {
        var restored = GeoSerialization.Deserialize(snapshot, _expressionEvaluator, _tolerance);
        if (!restored.IsSuccess) throw new InvalidOperationException($"failed to restore a geometry snapshot: {restored.Error?.Code}");
        // Scene becomes a new object, and references obtained earlier still point at the old
        // scene.
        Scene = restored.Value!;
    }
}
