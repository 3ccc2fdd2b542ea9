using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Language.Church;
using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// One statement of the program as a block: its category colour, keyword tag, label, nested
/// blocks and the context-menu actions, which go to <see cref="IBlockActions"/>.
/// </summary>
public sealed partial class BlockNodeViewModel : ObservableObject
{
    private readonly IBlockActions _actions;

    public BlockNodeViewModel(IBlockActions actions, int statementIndex, BlockCategory category, string tag, string label,
        bool canMoveUp, bool canMoveDown)
    {
        _actions = actions;
        StatementIndex = statementIndex;
        Category = category;
        Tag = tag;
        Label = label;
        CanMoveUp = canMoveUp;
        CanMoveDown = canMoveDown;
        Children.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasChildren));
    }

    /// <summary>The statement's place in the document, counted as <see cref="BlockNavigation"/> counts.</summary>
    public int StatementIndex { get; }

    public BlockCategory Category { get; }
    public bool IsControl => Category == BlockCategory.Control;
    public bool IsMath => Category == BlockCategory.Math;
    public bool IsVariables => Category == BlockCategory.Variables;
    public bool IsIo => Category == BlockCategory.Io;
    public bool IsLogic => Category == BlockCategory.Logic;
    public bool IsCustom => Category == BlockCategory.Custom;

    public string Tag { get; }
    public string Label { get; }
    public ObservableCollection<BlockNodeViewModel> Children { get; } = new();

    /// <summary>The nest shows while the block is expanded and has blocks inside.</summary>
    public bool HasChildren => IsExpanded && Children.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChildren))]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _isSelected;

    public bool CanEdit => true;
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }
    public bool CanDelete => true;

    [RelayCommand]
    private void Edit() => _actions.RequestEditBlock(this);

    [RelayCommand]
    private void MoveUp() => _actions.MoveBlockUp(this);

    [RelayCommand]
    private void MoveDown() => _actions.MoveBlockDown(this);

    [RelayCommand]
    private Task Cut() => _actions.CutBlock(this);

    [RelayCommand]
    private Task Copy() => _actions.CopyBlock(this);

    [RelayCommand]
    private Task Paste() => _actions.PasteAfterBlock(this);

    [RelayCommand]
    private void Delete() => _actions.DeleteBlock(this);
}

/// <summary>A palette group of the block editor: a category and the statements it offers.</summary>
public sealed record BlockPaletteGroup(BlockCategory Category, string Title, IReadOnlyList<string> Items);

/// <summary>Builds the block tree over the Church AST and renders its expressions and statement labels.</summary>
public static class CatenaBlockBuilder
{
    private static readonly Meldero.Language.Church.Emitter.CatenaRoundTripper RoundTripper = new();

    /// <summary>An expression as Church source.</summary>
    public static string RenderExpression(CalcExpression expression)
        => RenderStatementLabel(new ExpressionStmt { Expression = expression });

    /// <summary>A statement's first source line (a block statement's header), without indent.</summary>
    public static string RenderStatementLabel(CalcStatement statement)
    {
        var text = RoundTripper.RoundTrip(new CalcDocument { Body = [statement] }, RoundTripOptions.Default);
        var line = text.Split('\n')[0].Trim();
        // The trailing comment belongs to the listing, not to the block's label.
        return statement.CommentText is { } comment && line.EndsWith("# " + comment, StringComparison.Ordinal)
            ? line[..^(comment.Length + 2)].TrimEnd()
            : line;
    }

    public static IReadOnlyList<BlockNodeViewModel> Build(CalcDocument document, IBlockActions actions)
    {
        var counter = 0;
        return Build(document.Body, actions, ref counter);
    }

    private static List<BlockNodeViewModel> Build(List<CalcStatement> body, IBlockActions actions, ref int counter)
    {
        var blocks = new List<BlockNodeViewModel>();
        for (var i = 0; i < body.Count; i++)
        {
            var statement = body[i];
            var (category, tag) = Describe(statement);
            // The tag already names the statement's keyword, so the label starts after it.
            var label = RenderStatementLabel(statement);
            if (tag.Length > 0 && label.StartsWith(tag + " ", StringComparison.Ordinal))
                label = label[(tag.Length + 1)..];
            var block = new BlockNodeViewModel(actions, counter++, category, tag, label, i > 0, i < body.Count - 1);
            foreach (var list in BlockNavigation.ChildLists(statement))
                foreach (var child in Build(list, actions, ref counter))
                    block.Children.Add(child);
            blocks.Add(block);
        }
        return blocks;
    }

    private static (BlockCategory, string) Describe(CalcStatement statement) => statement switch
    {
        IfStmt => (BlockCategory.Logic, "IF"),
        WhenStmt => (BlockCategory.Logic, "WHEN"),
        LoopStmt or RepeatStmt => (BlockCategory.Control, "REPEAT"),
        ReturnStmt or BreakStmt or ContinueStmt or JumpStmt or CheckpointStmt => (BlockCategory.Control, statement is CheckpointStmt ? "LBL" : "FLOW"),
        PromptStmt => (BlockCategory.Io, "PROMPT"),
        OutputStmt o => (BlockCategory.Io, o.Kind.ToString().ToUpperInvariant()),
        AssignmentStmt => (BlockCategory.Variables, "SET"),
        StoStmt => (BlockCategory.Variables, "STO"),
        RclStmt => (BlockCategory.Variables, "RCL"),
        ExpressionStmt => (BlockCategory.Math, "CALC"),
        CallStmt or CommandStmt or ApiStmt => (BlockCategory.Custom, "CALL"),
        _ => (BlockCategory.Custom, string.Empty),
    };

    /// <summary>The palette: one group a category, each with the statements it starts.</summary>
    public static IReadOnlyList<BlockPaletteGroup> Palette() =>
    [
        new(BlockCategory.Io, "I/O", ["PROMPT", "DISPLAY", "PRINT"]),
        new(BlockCategory.Variables, "Variables", ["SET", "STO", "RCL"]),
        new(BlockCategory.Logic, "Logic", ["IF", "WHEN"]),
        new(BlockCategory.Control, "Control", ["REPEAT", "RETURN"]),
    ];
}
