using Meldero.Desktop.Controls.Statistics;

namespace Meldero.Desktop.Controls.Distribution;

/// <summary>The Distribution surface's curve: the statistics plot (density line or mass bars, the area shaded).</summary>
public class DistributionCanvas : StatPlot
{
}
