using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Controls.Plot3D;

namespace Meldero.Desktop.ViewModels.School
{
    // Runtime model, rendered via data bindings in GraphPane3D.axaml; XAML loads
    // it reflectively, which ReactorObfuscator's per-type name renaming would break.
    [Build.ReactorObfuscation(Exclude = true)]
    /// <summary>
    /// One entry in the black 3D graph window's PRIMITIVE layer: a numeric 3D
    /// line, plane, sphere, or cylinder. Unlike the f(x, y) <see cref="Graph3DFunctionEntry"/>
    /// surface entries these are parameterized by a small fixed set of numbers
    /// (not an arbitrary expression). The owner replots on every change through the
    /// <paramref name="onChanged"/> callback.
    /// </summary>
    public sealed partial class Graph3DPrimitiveEntry : ObservableObject
    {
        /// <summary>
        /// Fixed tessellation densities for spheres (latitude and longitude
        /// bands) and cylinders (segments).
        /// </summary>
        private const int SphereLatBands = 16;
        private const int SphereLonBands = 24;
        private const int CylinderSegments = 24;

        private readonly Action<Graph3DPrimitiveEntry> _onChanged;

        public Graph3DPrimitiveEntry(int index, Graph3DPrimitiveKind kind, Action<Graph3DPrimitiveEntry> onChanged)
        {
            Index = index;
            Kind = kind;
            _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
            _isEnabled = true;
            // DisplayName starts equal to Label but can be edited. Label always stays "{Kind}
            // {Index}".
            _displayName = $"{kind} {index}";
        }

        /// <summary>
        /// Creates an entry of the given kind filled with that kind's defaults.
        /// </summary>
        public static Graph3DPrimitiveEntry Create(Graph3DPrimitiveKind kind, int index, Action<Graph3DPrimitiveEntry> onChanged)
        {
            // These setters fire onChanged on an entry that hasn't been returned yet. A Cylinder
            // triggers three callbacks (P2Z, Scalar1, Scalar2); Sphere triggers one.
            var entry = new Graph3DPrimitiveEntry(index, kind, onChanged);
            switch (kind)
            {
                case Graph3DPrimitiveKind.Line:
                    // The default line runs from (-2, 0, 0) to (2, 0, 0), length 4, so it passes
                    // the distinct-endpoint guard in BuildMesh.
                    entry.P1X = -2;
                    entry.P2X = 2;
                    // Scalar1 is the line thickness.
                    entry.Scalar1 = 0.1;
                    break;
                case Graph3DPrimitiveKind.Plane:
                    entry.P2Z = 1;
                    entry.Scalar1 = 3;
                    break;
                case Graph3DPrimitiveKind.Sphere:
                    entry.Scalar1 = 2;
                    break;
                case Graph3DPrimitiveKind.Cylinder:
                    entry.P2Z = 1;
                    entry.Scalar1 = 1.5;
                    entry.Scalar2 = 4;
                    break;
            }
            return entry;
        }

        /// <summary>
        /// Stable 1-based input number; drives the default name and the label.
        /// </summary>
        public int Index { get; }

        public Graph3DPrimitiveKind Kind { get; }

        /// <summary>The ordinal label rendered beside the entry's controls ("Line 1").</summary>
        public string Label => $"{Kind} {Index}";

        /// <summary>
        /// Returns a copy of this entry renumbered to <paramref name="index"/>,
        /// preserving every point, scalar, and flag.
        /// </summary>
        public Graph3DPrimitiveEntry WithIndex(int index)
        {
            // Each initializer setter whose value differs from the constructor default fires the
            // shared callback on the copy. A copy with nonzero points can therefore notify the
            // owner several times before it is placed anywhere. DisplayName is not copied and
            // resets to "{Kind} {index}".
            return new Graph3DPrimitiveEntry(index, Kind, _onChanged)
            {
                IsEnabled = IsEnabled,
                IsSelected = IsSelected,
                P1X = P1X, P1Y = P1Y, P1Z = P1Z,
                P2X = P2X, P2Y = P2Y, P2Z = P2Z,
                Scalar1 = Scalar1,
                Scalar2 = Scalar2,
            };
        }

        /// <summary>
        /// Builds this entry's mesh, stamped with <paramref name="sourceIndex"/>
        /// as its source id. Returns null when the entry is disabled or its
        /// scalar inputs don't describe a renderable shape.
        /// </summary>
        public Mesh3D? BuildMesh(int sourceIndex)
        {
            // A disabled entry returns null before any geometry is checked.
            if (!IsEnabled) return null;

            var p1 = new Vec3(P1X, P1Y, P1Z);
            var p2 = new Vec3(P2X, P2Y, P2Z);

            // Line needs a positive thickness and distinct endpoints. For Plane and Cylinder, p2
            // is checked by its own length rather than its distance from p1, so it must be a
            // nonzero vector. Sphere uses only p1 and Scalar1. Any failed guard or unlisted kind
            // yields null.
            return Kind switch
            {
                Graph3DPrimitiveKind.Line when !(Scalar1 <= 0 || (p2 - p1).Length() <= 0) => Primitives3D.Line(p1, p2, Scalar1, sourceIndex),
                Graph3DPrimitiveKind.Plane when !(Scalar1 <= 0 || p2.Length() <= 0) => Primitives3D.Plane(p1, p2, Scalar1, sourceIndex),
                Graph3DPrimitiveKind.Sphere when !(Scalar1 <= 0) => Primitives3D.Sphere(p1, Scalar1, SphereLatBands, SphereLonBands, sourceIndex),
                Graph3DPrimitiveKind.Cylinder when !(Scalar1 <= 0 || Scalar2 <= 0 || p2.Length() <= 0) => Primitives3D.Cylinder(p1, p2, Scalar1, Scalar2, CylinderSegments, sourceIndex),
                _ => null,
            };
        }

        [ObservableProperty]
        private string _displayName = string.Empty;

        [ObservableProperty]
        private bool _isEnabled;

        partial void OnIsEnabledChanged(bool value) => _onChanged(this);

        /// <summary>
        /// Selection has no change handler, so selecting an entry never triggers a replot.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private double _p1X;

        partial void OnP1XChanged(double value) => _onChanged(this);

        [ObservableProperty]
        private double _p1Y;

        partial void OnP1YChanged(double value) => _onChanged(this);

        [ObservableProperty]
        private double _p1Z;

        partial void OnP1ZChanged(double value) => _onChanged(this);

        [ObservableProperty]
        private double _p2X;

        partial void OnP2XChanged(double value) => _onChanged(this);

        [ObservableProperty]
        private double _p2Y;

        partial void OnP2YChanged(double value) => _onChanged(this);

        [ObservableProperty]
        private double _p2Z;

        partial void OnP2ZChanged(double value) => _onChanged(this);

        [ObservableProperty]
        private double _scalar1;

        partial void OnScalar1Changed(double value) => _onChanged(this);

        [ObservableProperty]
        private double _scalar2;

        partial void OnScalar2Changed(double value) => _onChanged(this);
    }
}
