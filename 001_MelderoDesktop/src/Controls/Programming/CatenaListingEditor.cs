using System.ComponentModel;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Controls.Programming;

/// <summary>
/// The listing: the program's Church text, highlighted and editable, over its
/// <see cref="CatenaListingViewModel"/>. F9 (or the menu) sets a breakpoint on the caret's line;
/// breakpoint lines, the line the debugger holds and the last error's line are tinted.
/// </summary>
public sealed class CatenaListingEditor : UserControl
{
    private const string Highlighting = """
        <SyntaxDefinition name="Church" xmlns="http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008">
          <Color name="Comment" foreground="#8A8F98" fontStyle="italic" />
          <Color name="String" foreground="#C18401" />
          <Color name="Keyword" foreground="#2E8B57" fontWeight="bold" />
          <Color name="Number" foreground="#4078F2" />
          <Color name="Arrow" foreground="#A626A4" />
          <RuleSet ignoreCase="true">
            <Span color="Comment" begin="\#" />
            <Span color="String" begin="&quot;" end="&quot;" />
            <Keywords color="Keyword">
              <Word>IF</Word><Word>OTHERWISE</Word><Word>END</Word><Word>UNLESS</Word><Word>REPEAT</Word><Word>WITH</Word>
              <Word>FROM</Word><Word>TO</Word><Word>WHILE</Word><Word>UNTIL</Word><Word>FOR</Word><Word>EACH</Word><Word>IN</Word>
              <Word>TIMES</Word><Word>BREAK</Word><Word>CONTINUE</Word><Word>JUMP</Word><Word>CHECKPOINT</Word><Word>SEQUENCE</Word>
              <Word>CALL</Word><Word>RETURN</Word><Word>WHEN</Word><Word>ALWAYS</Word><Word>AS</Word><Word>RULE</Word><Word>CHECK</Word>
              <Word>ESET</Word><Word>AND</Word><Word>OR</Word><Word>NOT</Word><Word>WHERE</Word><Word>ALL</Word><Word>TRUE</Word>
              <Word>FALSE</Word><Word>BAG</Word><Word>ANS</Word><Word>PROMPT</Word><Word>DISPLAY</Word><Word>PRINT</Word><Word>OUT</Word>
              <Word>API</Word><Word>STO</Word><Word>RCL</Word><Word>CURRENCY</Word>
            </Keywords>
            <Rule color="Arrow">-&gt;</Rule>
            <Rule color="Number">\b\d+(\.\d+)?\b</Rule>
          </RuleSet>
        </SyntaxDefinition>
        """;

    private static readonly IHighlightingDefinition Definition =
        HighlightingLoader.Load(XmlReader.Create(new StringReader(Highlighting)), HighlightingManager.Instance);

    private readonly TextEditor _editor;
    private CatenaListingViewModel? _listing;
    private bool _syncing;

    public CatenaListingEditor()
    {
        Styles.Add(new StyleInclude(new Uri("avares://Meldero.Desktop")) { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });
        _editor = new TextEditor
        {
            ShowLineNumbers = true,
            FontFamily = ProgrammingViewModel.MonoFont,
            FontSize = 14,
            Padding = new Thickness(8),
            SyntaxHighlighting = Definition,
        };
        _editor.TextArea.TextView.BackgroundRenderers.Add(new LineTints(this));
        _editor.TextChanged += (_, _) =>
        {
            if (!_syncing && _listing is not null)
                _listing.Text = _editor.Text;
        };
        _editor.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.F9)
            {
                ToggleBreakpoint();
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        var toggle = new MenuItem { Header = Loc.Get("programming.listing.toggleBreakpoint") };
        toggle.Click += (_, _) => ToggleBreakpoint();
        _editor.ContextMenu = new ContextMenu { Items = { toggle } };
        Content = _editor;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_listing is not null)
            _listing.PropertyChanged -= OnListingChanged;
        _listing = DataContext as CatenaListingViewModel;
        if (_listing is null)
            return;
        _listing.PropertyChanged += OnListingChanged;
        ShowText();
    }

    private void OnListingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CatenaListingViewModel.Text))
            ShowText();
        else
            _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    private void ShowText()
    {
        if (_listing is null || _editor.Text == _listing.Text)
            return;
        _syncing = true;
        _editor.Text = _listing.Text;
        _syncing = false;
    }

    private void ToggleBreakpoint()
    {
        _listing?.ToggleBreakpoint(_editor.TextArea.Caret.Line);
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    /// <summary>Tints the breakpoint lines red, the held line amber and the error line rose.</summary>
    private sealed class LineTints(CatenaListingEditor owner) : IBackgroundRenderer
    {
        private static readonly IBrush Breakpoint = new SolidColorBrush(Color.Parse("#33E5484D"));
        private static readonly IBrush Held = new SolidColorBrush(Color.Parse("#55F5A524"));
        private static readonly IBrush Error = new SolidColorBrush(Color.Parse("#22E5484D"));

        public KnownLayer Layer => KnownLayer.Background;

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            if (owner._listing is not { } listing)
                return;
            foreach (var line in textView.VisualLines)
            {
                var number = line.FirstDocumentLine.LineNumber;
                var brush = number == listing.PausedLine ? Held
                    : listing.Breakpoints.Contains(number) ? Breakpoint
                    : number == listing.ErrorLine ? Error
                    : null;
                if (brush is not null)
                    drawingContext.FillRectangle(brush, new Rect(0, line.VisualTop - textView.VerticalOffset, textView.Bounds.Width, line.Height));
            }
        }
    }
}
