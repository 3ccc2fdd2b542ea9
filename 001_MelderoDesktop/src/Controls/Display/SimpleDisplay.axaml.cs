/*
 * Avalonia user control that loads its markup on construction and, on request, shrinks the result
 * presenter's font and spacing and tightens the surface border's padding for compact windows.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Controls.Display;

public partial class SimpleDisplay : UserControl
{
    public SimpleDisplay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Presentation-only override for compact windows.
    /// </summary>
    public void ApplyCompactScale()
    {
        // Each named part is looked up separately and skipped when absent, so markup lacking one
        // still gets the other adjusted.
        var result = this.FindControl<HeroResultPresenter>("PART_Result");
        if (result is not null)
        {
            result.FontSize = 46;
            result.LetterSpacing = -0.92;
        }

        var surface = this.FindControl<Border>("PART_Surface");
        if (surface is not null)
        {
            // Thickness order is left, top, right, bottom.
            surface.Padding = new global::Avalonia.Thickness(20, 18, 20, 16);
        }
    }
}
