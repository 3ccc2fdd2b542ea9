/*
 * Builds an Avalonia matrix editor entirely in code. The editor has a header with a title and a
 * size label, a bracketed grid of cell text boxes, and plus/minus buttons for rows and columns.
 * Every binding is a path string resolved against the data context the built controls inherit. So
 * the context must expose Label, DimensionLabel, Cells, ColumnCount and the four row and column
 * command properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Engineer;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerMatrixView : UserControl
{
  private partial class EngineerMatrixViewBuilders
  {
    /// <summary>
    /// Returns the whole editor tree. The header sits above the body, and the body places the
    /// bracketed cells to the left of the stepper rows.
    /// </summary>
    public static object BuildMatrixRoot(IServiceProvider serviceProvider)
    {
      var root = new StackPanel { Spacing = 10 };

      var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
      var title = CreateLabel();
      // StringFormat prefixes the bound value, so a Label of "A" is shown as "MATRIX A".
      title.Bind(TextBlock.TextProperty, new Binding("Label") { StringFormat = "MATRIX {0}" });
      header.Children.Add(title);
      var dimensions = CreateLabel();
      dimensions.Bind(TextBlock.TextProperty, new Binding("DimensionLabel"));
      header.Children.Add(dimensions);
      root.Children.Add(header);

      var body = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 22,
        VerticalAlignment = VerticalAlignment.Top,
      };

      // The items panel is a UniformGrid with a bound column count, so cells fill row by row; six
      // cells with ColumnCount 3 form two rows.
      var cells = new ItemsControl
      {
        ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildColumnsGrid(serviceProvider)),
        ItemTemplate = new FuncDataTemplate<MatrixCellViewModel>((_, _) => (Control)BuildCellTextBox(serviceProvider)),
      };
      cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));

      // Nested bracket borders: the inner one draws the top, right and bottom edges with rounded
      // right corners, and the outer one adds only the left edge with rounded left corners.
      var rightBracket = CreateInkBorder(new Thickness(0, 2, 2, 2), new CornerRadius(0, 5, 5, 0), new Thickness(0, 2, 6, 2));
      rightBracket.Child = cells;
      var leftBracket = CreateInkBorder(new Thickness(2, 0, 0, 0), new CornerRadius(5, 0, 0, 5), new Thickness(6, 2, 0, 2));
      leftBracket.Child = rightBracket;
      body.Children.Add(leftBracket);

      var steppers = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
      steppers.Children.Add(CreateDimensionRow(serviceProvider, "engineer.matrix.rows", "RemoveRowCommand", "AddRowCommand"));
      steppers.Children.Add(CreateDimensionRow(serviceProvider, "engineer.matrix.cols", "RemoveColumnCommand", "AddColumnCommand"));
      body.Children.Add(steppers);

      root.Children.Add(body);
      return root;
    }

    public static object BuildColumnsGrid(IServiceProvider serviceProvider)
    {
      var grid = new UniformGrid();
      // Changing ColumnCount reflows the existing cells at once, so it has to stay consistent with
      // the length of Cells.
      grid.Bind(UniformGrid.ColumnsProperty, new Binding("ColumnCount"));
      return grid;
    }

    private static TextBlock CreateLabel()
    {
      var label = new TextBlock();
      label.Classes.Add("emat-lbl");
      return label;
    }

    private static Border CreateInkBorder(Thickness thickness, CornerRadius cornerRadius, Thickness padding)
    {
      var border = new Border();
      // Binding to the resource observable lets the border brush follow later changes to the
      // "brush.ink" resource.
      border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("brush.ink"));
      border.BorderThickness = thickness;
      border.CornerRadius = cornerRadius;
      border.Padding = padding;
      return border;
    }

    private static StackPanel CreateDimensionRow(IServiceProvider serviceProvider, string labelKey, string removeCommand, string addCommand)
    {
      var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

      var label = CreateLabel();
      // ProvideValue is handed to SetLocalisedText, which accepts either a binding or a plain
      // value.
      SetLocalisedText(label, new LocExtension(labelKey).ProvideValue(serviceProvider));
      label.VerticalAlignment = VerticalAlignment.Center;
      // The fixed width keeps the stepper buttons of the rows and columns lines aligned.
      label.Width = 56;
      row.Children.Add(label);

      row.Children.Add(CreateStepper("−", removeCommand));
      row.Children.Add(CreateStepper("+", addCommand));
      return row;
    }

    private static Button CreateStepper(string content, string commandPath)
    {
      var button = new Button { Content = content };
      button.Classes.Add("stepper");
      // The command is bound by name, so the button also reflects that command's CanExecute state.
      button.Bind(Button.CommandProperty, new Binding(commandPath));
      return button;
    }

    private static void SetLocalisedText(TextBlock textBlock, object? value)
    {
      // A binding keeps the text live; any other value is set once through ToString, and null
      // leaves the text null.
      if (value is BindingBase binding)
        textBlock.Bind(TextBlock.TextProperty, binding);
      else
        textBlock.Text = value?.ToString();
    }
  }
}
