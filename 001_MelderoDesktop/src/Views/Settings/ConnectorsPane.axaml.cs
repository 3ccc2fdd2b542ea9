/*
 * Settings pane control that populates itself when constructed, then handles clicks from the
 * buttons it contains.
 */
using System;
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Settings;

public partial class ConnectorsPane : UserControl
{
    private static Action<object> populateAction;

    public ConnectorsPane()
    {
        InitializeComponent();
        // One handler on the pane receives Click events bubbling up from descendant buttons,
        // rather than one handler per button.
        AddHandler(Button.ClickEvent, OnPartClick);
    }

    private void InitializeComponent()
    {
        PopulatePane(this);
    }
}
