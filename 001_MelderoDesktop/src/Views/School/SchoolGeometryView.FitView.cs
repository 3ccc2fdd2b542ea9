using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Meldero.Desktop.Tools;
using Meldero.Desktop.Tools.Geometry;
using Meldero.Desktop.Tools.Geometry.Render;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School.Geometry;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// Onglet géométrie du mode École : en-tête, groupes d'outils et lignes des
/// objets géométriques (sélection, visibilité).
/// </summary>
public sealed partial class SchoolGeometryView : UserControl
{
    // ── Verbe "fit view" ─────────────────────────────────────────────────────
    // Recadre la vue géométrique sur l'ensemble des objets (zoom-extents).
    private void OnFitViewClick(object? sender, RoutedEventArgs e) => TryGeometryWidget()?.FitView();
}
