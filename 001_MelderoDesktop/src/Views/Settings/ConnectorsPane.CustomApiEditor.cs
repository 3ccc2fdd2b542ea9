/*
 * Builds the custom API connector editor in code rather than markup, as one bordered stack of
 * sections: heading, profile name and authentication, base URL, key and method fields, function
 * map, test strip, and cancel and save buttons. Controls take their values through compiled
 * bindings against the data context, built from the property descriptions in XamlIlHelpers. Labels
 * take localised text from LocExtension with the caller's service provider, and colours and fonts
 * follow theme resources. Four action buttons get PART_ names in one NameScope, which is attached
 * to the root and completed just before the view is returned.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels.Settings;
using CompiledAvaloniaXaml;
using IconPath = Avalonia.Controls.Shapes.Path;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace Meldero.Desktop.Views.Settings;

public partial class ConnectorsPane : UserControl
{
    private partial class ConnectorsPaneBuilder
    {
        // ---- Custom API editor ---------------------------------------------

        public static object BuildView(IServiceProvider serviceProvider)
        {
            // Every Named call below registers into this scope. An Avalonia name scope refuses
            // registrations once it is completed, so all named controls must be created before the
            // Complete call at the end.
            var names = new NameScope();

            // Body's 16 px spacing separates the sections, which appear top to bottom in the order
            // they are added below.
            var root = new Border();
            root.Classes.Add("conn-edit");
            var body = new StackPanel { Spacing = 16 };
            root.Child = body;

            // Heading
            var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
            var headingIcon = new IconPath
            {
                Width = 17,
                Height = 17,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Data = Geometry.Parse("M6,1 V4 M12,1 V4 M5,4 H13 V9 A4,4 0 0 1 5,9 Z M9,13 V17"),
            };
            // The fill follows the "brush.accent" resource, so the icon recolours if that resource
            // changes, for example on a theme switch.
            BindResource(headingIcon, Shape.FillProperty, "brush.accent");
            heading.Children.Add(headingIcon);
            var headingText = new TextBlock();
            headingText.Classes.Add("conn-edit-hd");
            // Bound is called without a mode, so the text takes TextBlock.Text's default binding
            // direction, from the data context to the control.
            headingText.Bind(TextBlock.TextProperty, Bound(XamlIlHelpers.CustomApiEditorHeaderTextInfo()));
            heading.Children.Add(headingText);
            body.Children.Add(heading);

            // Profile name and authentication
            var identityRow = new Grid { ColumnDefinitions = new ColumnDefinitions("1.4*,*"), ColumnSpacing = 14 };

            // identityRow shares its width 1.4 to 1 after the 14 px gap. At 494 px wide, 480 px
            // remain, giving 280 px to the name field and 200 px to the authentication field.
            var nameField = new StackPanel { Spacing = 7 };
            Grid.SetColumn(nameField, 0);
            nameField.Children.Add(Label("settings.connectors.editor.profileName.label", serviceProvider));
            // The name is bound two-way, so typing writes back to the data context; the second
            // argument is only placeholder text shown while the box is empty.
            nameField.Children.Add(Input(XamlIlHelpers.CustomApiEditorNameInfo(), "checkage"));
            identityRow.Children.Add(nameField);

            var authField = new StackPanel { Spacing = 7 };
            Grid.SetColumn(authField, 1);
            authField.Children.Add(Label("settings.connectors.editor.authentication.label", serviceProvider));
            // Left alignment keeps the segment group as wide as its buttons instead of stretching
            // it across the column.
            var authGroup = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            authGroup.Classes.Add("segment-group");
            var authButtons = new StackPanel { Orientation = Orientation.Horizontal };
            authGroup.Child = authButtons;

            // All three buttons read the same selection property and call the same command. Each
            // passes its own CustomApiAuth value as the command parameter and its own string for
            // the "on" check, so the string and the value given to one button must name the same
            // choice, or the highlighted button would differ from the one pressed.
            var authNone = SegmentButton(XamlIlHelpers.CustomApiEditorAuthInfo(), "None",
                XamlIlHelpers.CustomApiEditorSetAuthCommandInfo(), CustomApiAuth.None);
            // SegmentButton leaves Content empty, so each caption is set afterwards.
            SetLocalised(authNone, ContentControl.ContentProperty, "settings.connectors.editor.auth.none", serviceProvider);
            authButtons.Children.Add(authNone);

            var authApiKey = SegmentButton(XamlIlHelpers.CustomApiEditorAuthInfo(), "ApiKey",
                XamlIlHelpers.CustomApiEditorSetAuthCommandInfo(), CustomApiAuth.ApiKey);
            SetLocalised(authApiKey, ContentControl.ContentProperty, "settings.connectors.editor.auth.apiKey", serviceProvider);
            authButtons.Children.Add(authApiKey);

            var authBearer = SegmentButton(XamlIlHelpers.CustomApiEditorAuthInfo(), "Bearer",
                XamlIlHelpers.CustomApiEditorSetAuthCommandInfo(), CustomApiAuth.Bearer);
            SetLocalised(authBearer, ContentControl.ContentProperty, "settings.connectors.editor.auth.bearer", serviceProvider);
            authButtons.Children.Add(authBearer);

            authField.Children.Add(authGroup);
            identityRow.Children.Add(authField);
            body.Children.Add(identityRow);

            // Base URL
            var baseUrlField = new StackPanel { Spacing = 7 };
            baseUrlField.Children.Add(Label("settings.connectors.editor.baseUrl.label", serviceProvider));
            // The example URL is only placeholder text; nothing is stored unless the user types.
            baseUrlField.Children.Add(Input(XamlIlHelpers.CustomApiEditorBaseUrlInfo(), "https://api.example.com/v1/"));
            body.Children.Add(baseUrlField);

            // Key header, key value and method
            var authRow = new Grid { ColumnDefinitions = new ColumnDefinitions("1.4*,*,*"), ColumnSpacing = 14 };
            // The whole row hides when ShowsAuthFields is false. The key header field has its own
            // flag as well, so it shows only when both are true.
            authRow.Bind(Visual.IsVisibleProperty, Bound(XamlIlHelpers.CustomApiEditorShowsAuthFieldsInfo()));

            var keyHeaderField = new StackPanel { Spacing = 7 };
            Grid.SetColumn(keyHeaderField, 0);
            keyHeaderField.Bind(Visual.IsVisibleProperty, Bound(XamlIlHelpers.CustomApiEditorShowsKeyHeaderInfo()));
            keyHeaderField.Children.Add(Label("settings.connectors.editor.keyHeader.label", serviceProvider));
            keyHeaderField.Children.Add(Input(XamlIlHelpers.CustomApiEditorKeyHeaderInfo(), "X-API-Key"));
            authRow.Children.Add(keyHeaderField);

            var keyValueField = new StackPanel { Spacing = 7 };
            Grid.SetColumn(keyValueField, 1);
            keyValueField.Children.Add(Label("settings.connectors.editor.keyValue.label", serviceProvider));
            // Passing null makes Input skip PlaceholderText, leaving the binding two lines down as
            // its only source. The typed key binds two-way to the key entry, the placeholder shows
            // the masked key, and PasswordChar hides what is typed.
            var keyValue = Input(XamlIlHelpers.CustomApiEditorKeyEntryInfo(), null);
            keyValue.PasswordChar = '•';
            keyValue.Bind(TextBox.PlaceholderTextProperty, Bound(XamlIlHelpers.CustomApiEditorMaskedKeyInfo()));
            keyValueField.Children.Add(keyValue);
            authRow.Children.Add(keyValueField);

            var methodField = new StackPanel { Spacing = 7 };
            Grid.SetColumn(methodField, 2);
            methodField.Children.Add(Label("settings.connectors.editor.method.label", serviceProvider));
            var methodGroup = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            methodGroup.Classes.Add("segment-group");
            var methodButtons = new StackPanel { Orientation = Orientation.Horizontal };
            methodGroup.Child = methodButtons;

            var methodGet = SegmentButton(XamlIlHelpers.CustomApiEditorMethodInfo(), "Get",
                XamlIlHelpers.CustomApiEditorSetMethodCommandInfo(), CustomApiMethod.Get);
            // The method captions are literal text, not looked up through localisation as the auth
            // captions are.
            methodGet.Content = "GET";
            methodButtons.Children.Add(methodGet);

            var methodPost = SegmentButton(XamlIlHelpers.CustomApiEditorMethodInfo(), "Post",
                XamlIlHelpers.CustomApiEditorSetMethodCommandInfo(), CustomApiMethod.Post);
            methodPost.Content = "POST";
            methodButtons.Children.Add(methodPost);

            methodField.Children.Add(methodGroup);
            authRow.Children.Add(methodField);
            body.Children.Add(authRow);

            // Function map
            var functionField = new StackPanel { Spacing = 7 };
            functionField.Children.Add(Label("settings.connectors.editor.functionMap.label", serviceProvider));
            var functionMap = new Border();
            functionMap.Classes.Add("cmap");
            var functionRows = new StackPanel();
            functionMap.Child = functionRows;

            var functionHeader = new Border();
            functionHeader.Classes.Add("cmap-h");
            // The last column is fixed at 32 px and the rest is shared 1 : 1.6 : 0.8. At 372 px,
            // 340 px remain across 3.4 parts, giving 100, 160 and 80 px. Only three headers are
            // added, so the 32 px column stays empty in the header.
            var headerColumns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1.6*,0.8*,32") };
            headerColumns.Children.Add(ColumnHeader(0, "settings.connectors.editor.functionMap.colFunction", serviceProvider));
            headerColumns.Children.Add(ColumnHeader(1, "settings.connectors.editor.functionMap.colPathParams", serviceProvider));
            headerColumns.Children.Add(ColumnHeader(2, "settings.connectors.editor.functionMap.colReturns", serviceProvider));
            functionHeader.Child = headerColumns;
            functionRows.Children.Add(functionHeader);

            // Each function row view is built from BuildFunctionRow with the same service provider. If
            // BuildFunctionRow does not return a Control, the cast gives null.
            var functions = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<CustomApiFunctionRowViewModel>(
                    (_, _) => BuildFunctionRow(serviceProvider) as Control),
            };
            // ItemsControl creates one row from the template above for each item in the bound
            // Functions collection, and each row takes its item as data context.
            functions.Bind(ItemsControl.ItemsSourceProperty, Bound(XamlIlHelpers.CustomApiEditorFunctionsInfo()));
            functionRows.Children.Add(functions);

            // The alpha byte of 0x00FFFFFF is zero, so the background is transparent and only the
            // text shows. The button stretches across the map with its content aligned left.
            var addFunction = Named(new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 10, 12, 10),
                FontSize = 12,
            }, "PART_EditorAddFunction", names);
            // Foreground and font family come from resources, so both follow resource changes.
            BindResource(addFunction, TemplatedControl.ForegroundProperty, "brush.accent");
            BindResource(addFunction, TemplatedControl.FontFamilyProperty, "font.mono");
            SetLocalised(addFunction, ContentControl.ContentProperty, "settings.connectors.editor.functionMap.addFunction", serviceProvider);
            functionRows.Children.Add(addFunction);

            functionField.Children.Add(functionMap);
            body.Children.Add(functionField);

            // Test strip
            var testStrip = new Border();
            testStrip.Classes.Add("conn-test");
            // The button and description take their natural width, the error text fills the
            // remaining width, and the result sits at the right edge.
            var testColumns = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            testStrip.Child = testColumns;

            // The 12 px right margin separates the button from the description text.
            var testButton = Named(new Button { Margin = new Thickness(0, 0, 12, 0) }, "PART_EditorTest", names);
            Grid.SetColumn(testButton, 0);
            testButton.Classes.Add("conn-test-btn");
            var testContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            var testIcon = new IconPath
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse("M3,1 L13,8 L3,15 Z"),
            };
            BindResource(testIcon, Shape.FillProperty, "brush.accent");
            testContent.Children.Add(testIcon);
            var testText = new TextBlock();
            SetLocalised(testText, TextBlock.TextProperty, "settings.connectors.editor.test", serviceProvider);
            testContent.Children.Add(testText);
            testButton.Content = testContent;
            testColumns.Children.Add(testButton);

            var testDescription = new TextBlock();
            Grid.SetColumn(testDescription, 1);
            testDescription.Classes.Add("conn-test-out");
            testDescription.Bind(TextBlock.TextProperty, Bound(XamlIlHelpers.CustomApiEditorTestDescriptionInfo()));
            testColumns.Children.Add(testDescription);

            var testError = new TextBlock { Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(testError, 2);
            testError.Classes.Add("conn-test-out");
            BindResource(testError, TextBlock.ForegroundProperty, "brush.neg");
            testError.Bind(TextBlock.TextProperty, Bound(XamlIlHelpers.CustomApiEditorTestErrorInfo()));
            // One property feeds both text and visibility. A null or empty error hides the block,
            // so its 10 px margin leaves no gap.
            testError.Bind(Visual.IsVisibleProperty, ShownWhenNotEmpty(XamlIlHelpers.CustomApiEditorTestErrorInfo()));
            testColumns.Children.Add(testError);

            var testResult = new TextBlock();
            Grid.SetColumn(testResult, 3);
            testResult.Classes.Add("conn-test-res");
            testResult.Bind(TextBlock.TextProperty, Bound(XamlIlHelpers.CustomApiEditorTestResultInfo()));
            // Same pattern as the error text: the result shows only while its text is non-empty.
            testResult.Bind(Visual.IsVisibleProperty, ShownWhenNotEmpty(XamlIlHelpers.CustomApiEditorTestResultInfo()));
            testColumns.Children.Add(testResult);

            body.Children.Add(testStrip);

            // Cancel / save
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Cancel, save, test and add-function have no command or handler set in this method.
            // They are registered by name so code holding root can find them through its scope.
            var cancel = Named(new Button(), "PART_EditorCancel", names);
            cancel.Classes.Add("cbtn-ghost");
            SetLocalised(cancel, ContentControl.ContentProperty, "settings.connectors.editor.cancel", serviceProvider);
            actions.Children.Add(cancel);
            var save = Named(new Button(), "PART_EditorSave", names);
            save.Classes.Add("cbtn-primary");
            SetLocalised(save, ContentControl.ContentProperty, "settings.connectors.editor.saveConnector", serviceProvider);
            actions.Children.Add(save);
            body.Children.Add(actions);

            // Attaching the scope to root is what lets name lookups starting from root find the
            // four PART_ buttons.
            NameScope.SetNameScope(root, names);
            // Complete comes after all four registrations, since no name can be added once the
            // scope is completed.
            names.Complete();
            // No data context is set here, so the bindings resolve only once the caller supplies
            // one.
            return root;
        }

        /// <summary>
        /// Builds a one-step compiled path from the property description, using an
        /// INotifyPropertyChanged accessor so the target updates whenever the source raises
        /// PropertyChanged for that property. BindingMode.Default defers to the target property's
        /// own default direction.
        /// </summary>
        private static CompiledBindingExtension Bound(IPropertyInfo property, BindingMode mode = BindingMode.Default)
        {
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path) { Mode = mode };
        }

        /// <summary>
        /// Reuses Bound and adds a converter that turns text into a boolean: null or "" gives
        /// false, any other text gives true. It is meant for IsVisible.
        /// </summary>
        private static CompiledBindingExtension ShownWhenNotEmpty(IPropertyInfo property)
        {
            var binding = Bound(property);
            binding.Converter = StringConverters.IsNotNullOrEmpty;
            return binding;
        }

        /// <summary>
        /// GetResourceObservable resolves the key from the target's place in the tree and emits a
        /// new value when the resource changes, so the bound property follows theme switches.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        /// <summary>
        /// LocExtension may return either a binding or a plain value. A binding is attached so the
        /// text can update later; any other value is set once.
        /// </summary>
        private static void SetLocalised(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// Sets Name and registers the control under the same name, then returns it so it can be
        /// used inline. Avalonia rejects a second control registered under a name already in use,
        /// so each name must be unique within one scope.
        /// </summary>
        private static T Named<T>(T control, string name, INameScope names) where T : Control
        {
            control.Name = name;
            names.Register(name, control);
            return control;
        }

        /// <summary>
        /// Builds a field label with the "cfield-label" class and localised text.
        /// </summary>
        private static TextBlock Label(string key, IServiceProvider serviceProvider)
        {
            var label = new TextBlock();
            label.Classes.Add("cfield-label");
            SetLocalised(label, TextBlock.TextProperty, key, serviceProvider);
            return label;
        }

        /// <summary>
        /// Places a localised header text in the given grid column of the function map header.
        /// </summary>
        private static TextBlock ColumnHeader(int column, string key, IServiceProvider serviceProvider)
        {
            var header = new TextBlock();
            Grid.SetColumn(header, column);
            SetLocalised(header, TextBlock.TextProperty, key, serviceProvider);
            return header;
        }

        /// <summary>
        /// Binds Text two-way so edits flow back to the data context. The "cinp" class carries the
        /// styling, and a null placeholder leaves PlaceholderText untouched.
        /// </summary>
        private static TextBox Input(IPropertyInfo property, string? placeholder)
        {
            var input = new TextBox();
            input.Classes.Add("cinp");
            input.Bind(TextBox.TextProperty, Bound(property, BindingMode.TwoWay));
            if (placeholder != null)
                input.PlaceholderText = placeholder;
            return input;
        }

        /// <summary>
        /// The button's "on" class follows the converter result for the selection value and
        /// selectedValue. The command comes from a binding, while the parameter is the fixed value
        /// passed in.
        /// </summary>
        private static Button SegmentButton(IPropertyInfo selection, string selectedValue, IPropertyInfo command, object parameter)
        {
            var button = new Button();
            button.Classes.Add("segment");
            var isOn = Bound(selection);
            isOn.Converter = EnumEqualsConverter.Instance;
            isOn.ConverterParameter = selectedValue;
            // The "on" class is added or removed each time the converted value changes, so the
            // highlight tracks the selection without any click handler.
            button.BindClass("on", isOn, null!);
            button.Bind(Button.CommandProperty, Bound(command));
            button.CommandParameter = parameter;
            return button;
        }
    }
}
