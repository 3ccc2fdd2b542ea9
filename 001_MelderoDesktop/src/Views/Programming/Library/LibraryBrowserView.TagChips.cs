/*
 * AVALONIA — LIBRARY BROWSER VIEW (CODE-BEHIND)
 *
 * Responsibility:
 *   Template pieces of the Library Browser panel: wrap row,
 *   tag pill chip and stacked list.
 */

using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;


/* ============================================================
 * SECTION: VIEW
 * ============================================================ */

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    private static partial class LibraryBrowserViewBuilder
    {
        /* ========================================================
         * SECTION: WRAP ROW
         * ======================================================== */

        public static object BuildCardTagPanel(IServiceProvider serviceProvider)
        {
            WrapPanel panel = new WrapPanel();
            // Template priority lets a local value set on this panel still replace the horizontal
            // orientation.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);

            return panel;
        }

        /* ========================================================
         * SECTION: CARD TAG CHIPS
         * ======================================================== */

        public static object BuildTagBorder(IServiceProvider serviceProvider)
        {
            TextBlock text = new TextBlock();

            // Bind the chip text to the tag item itself
            text.Bind(TextBlock.TextProperty, new Binding());

            // Only the right margin is set, so each chip leaves a 6-unit gap before the next one,
            // and the last chip also carries that gap at the row's end.
            Border chip = new Border
            {
                Classes = { "lib-tag" },
                Margin = new Thickness(0, 0, 6, 0),
                Child = text
            };

            return chip;
        }

        /* ========================================================
         * SECTION: STACKED LIST
         * ======================================================== */

        public static object BuildStackPanel4(IServiceProvider serviceProvider)
        {
            StackPanel panel = new StackPanel();
            // Spacing applies only between entries, so with three entries there are two 6-unit
            // gaps and none at the edges.
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);

            return panel;
        }
    }
}
