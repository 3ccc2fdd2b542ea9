/*
 * Immutable figure value that stores every kind (point, segment, ray, line, vector, circle, arc,
 * polygon, locus and affine transform) in the same slots A, B, C, Radius, Ccw and Vertices, whose
 * meaning depends on Kind. The static factories are the only way to build one, and each fills just
 * the slots its kind uses, leaving the rest at default. PointAtParameter and ParameterOf map
 * between a scalar parameter and a point for linear figures, circles and arcs. Both arc branches
 * go through NormalizeSweep, so they agree on the start angle and sweep.
 */
namespace Meldero.Engine.Leibniz.Geometry;
public sealed record GeoFigure
{
    /// <summary>
    /// Full-turn period used by NormalizeSweep and by the start-point check in ParameterOf.
    /// </summary>
    private static readonly decimal TwoPi = new decimal(-2090025390, 371749130, -888845716, false, (byte)28);

    private readonly GeoFigureKind _kind;

    private readonly GeoVec2 _a;

    private readonly GeoVec2 _b;

    private readonly GeoVec2 _c;

    private readonly decimal _radius;

    private readonly bool _ccw;

    private readonly System.Collections.Generic.IReadOnlyList<GeoVec2> _vertices;

    /// <summary>
    /// Private so that callers must use the factories, which keep slot use consistent with kind.
    /// </summary>
    private GeoFigure(GeoFigureKind kind, GeoVec2 a, GeoVec2 b, GeoVec2 c, decimal radius, bool ccw, System.Collections.Generic.IReadOnlyList<GeoVec2> vertices = null)
    {
        _kind = kind;
        _a = a;
        _b = b;
        _c = c;
        _radius = radius;
        _ccw = ccw;
        _vertices = vertices;
    }

    public GeoFigureKind Kind
    {
        get
        {
            return _kind;
        }
    }

    public GeoVec2 A
    {
        get
        {
            return _a;
        }
    }

    public GeoVec2 B
    {
        get
        {
            return _b;
        }
    }

    public GeoVec2 C
    {
        get
        {
            return _c;
        }
    }

    public decimal Radius
    {
        get
        {
            return _radius;
        }
    }

    public bool Ccw
    {
        get
        {
            return _ccw;
        }
    }

    public System.Collections.Generic.IReadOnlyList<GeoVec2> Vertices
    {
        get
        {
            return _vertices;
        }
    }

    public static GeoFigure Point(GeoVec2 p)
    {
        return new GeoFigure(GeoFigureKind.Point, p, default(GeoVec2), default(GeoVec2), decimal.Zero, false, null);
    }

    public static GeoFigure Linear(GeoFigureKind kind, GeoVec2 a, GeoVec2 b)
    {
        // Only these four kinds may use this path; any other kind throws rather than producing a
        // figure with unused slots.
        bool isLinear = kind is GeoFigureKind.Segment or GeoFigureKind.Ray or GeoFigureKind.Line or GeoFigureKind.Vector;
        if (!isLinear)
        {
            throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "not a linear figure kind");
        }
        return new GeoFigure(kind, a, b, default(GeoVec2), decimal.Zero, false, null);
    }

    public static GeoFigure Segment(GeoVec2 a, GeoVec2 b)
    {
        return Linear(GeoFigureKind.Segment, a, b);
    }

    public static GeoFigure Ray(GeoVec2 a, GeoVec2 b)
    {
        return Linear(GeoFigureKind.Ray, a, b);
    }

    public static GeoFigure Line(GeoVec2 a, GeoVec2 b)
    {
        return Linear(GeoFigureKind.Line, a, b);
    }

    public static GeoFigure Vector(GeoVec2 a, GeoVec2 b)
    {
        return Linear(GeoFigureKind.Vector, a, b);
    }

    public static GeoFigure Circle(GeoVec2 center, decimal radius)
    {
        return new GeoFigure(GeoFigureKind.Circle, center, default(GeoVec2), default(GeoVec2), radius, false, null);
    }

    public static GeoFigure Arc(GeoVec2 center, decimal radius, GeoVec2 start, GeoVec2 end, bool ccw)
    {
        // A is the center, B the start point and C the end point. The radius is stored as given,
        // not derived from the points.
        return new GeoFigure(GeoFigureKind.Arc, center, start, end, radius, ccw, null);
    }

    public static GeoFigure Polygon(System.Collections.Generic.IReadOnlyList<GeoVec2> vertices)
    {
        GeoVec2 a;
        // An empty list leaves A at default instead of indexing and throwing; the list itself is
        // still stored as Vertices.
        if (vertices.Count <= 0)
        {
            a = default(GeoVec2);
        }
        else
        {
            a = vertices[0];
        }
        GeoFigureKind b = GeoFigureKind.Polygon;
        decimal c = decimal.Zero;
        GeoVec2 d = default(GeoVec2);
        return new GeoFigure(b, a, d, default(GeoVec2), c, false, vertices);
    }

    public static GeoFigure Locus(System.Collections.Generic.IReadOnlyList<GeoVec2> points)
    {
        GeoVec2 a;
        if (points.Count <= 0)
        {
            a = default(GeoVec2);
        }
        else
        {
            a = points[0];
        }
        GeoFigureKind b = GeoFigureKind.Locus;
        decimal c = decimal.Zero;
        GeoVec2 d = default(GeoVec2);
        return new GeoFigure(b, a, d, default(GeoVec2), c, false, points);
    }

    public static GeoFigure Transform(GeoVec2 col0, GeoVec2 col1, GeoVec2 offset)
    {
        GeoFigureKind a = GeoFigureKind.Transform;
        decimal b = decimal.Zero;
        bool c = false;
        // A and B hold the matrix columns and C holds the translation, the layout that ApplyAffine
        // reads.
        return new GeoFigure(a, col0, col1, offset, b, c, null);
    }

    public static GeoFigure IdentityTransform()
    {
        return Transform(new GeoVec2(decimal.One, decimal.Zero), new GeoVec2(decimal.Zero, decimal.One), GeoVec2.Origin);
    }

    public bool IsLinear
    {
        get
        {
            return Kind is GeoFigureKind.Segment or GeoFigureKind.Ray or GeoFigureKind.Line or GeoFigureKind.Vector;
        }
    }

    public GeoVec2 Direction
    {
        get
        {
            return B - A;
        }
    }

    public GeoVec2 Anchor
    {
        get
        {
            // For a transform, C (the translation) serves as the anchor; every other kind anchors
            // at A.
            if (Kind != GeoFigureKind.Transform)
            {
                return A;
            }
            return C;
        }
    }

    public GeoVec2 ApplyAffine(GeoVec2 p)
    {
        // Computes M·p + C, where M has columns A and B. Example: A=(2,0), B=(0,3), C=(1,1),
        // p=(1,1) gives (2+0+1, 0+3+1) = (3,4).
        GeoVec2 a = A;
        decimal c = B.X * p.Y;
        return new GeoVec2(a.X * p.X + c + C.X, A.Y * p.X + B.Y * p.Y + C.Y);
    }

    public GeoVec2 PointAtParameter(decimal t)
    {
        GeoFigureKind a = Kind;
        switch (a)
        {
        case GeoFigureKind.Segment:
        case GeoFigureKind.Ray:
        case GeoFigureKind.Line:
        case GeoFigureKind.Vector:
            // Linear interpolation from A toward B: A=(0,0), B=(2,0), t=0.5 gives (1,0). For t
            // outside 0..1 the result simply extends past the points, whatever the kind.
            return A + t * (B - A);
        case GeoFigureKind.Circle:
            return new GeoVec2(A.X + Radius * GeoMath.Cos(t), A.Y + Radius * GeoMath.Sin(t));
        case GeoFigureKind.Arc:
            {
                // The start angle is measured from the center A to B, and the sweep runs from
                // there to C in the direction Ccw selects.
                decimal startAngle = GeoMath.Atan2(B.Y - A.Y, B.X - A.X);
                decimal sweep = NormalizeSweep(GeoMath.Atan2(C.Y - A.Y, C.X - A.X) - startAngle, Ccw);
                decimal angle = startAngle + t * sweep;
                return new GeoVec2(A.X + Radius * GeoMath.Cos(angle), A.Y + Radius * GeoMath.Sin(angle));
            }
        default:
            // Point, polygon, locus and transform have no parameterisation, so A is returned for
            // any t.
            return A;
        }
    }

    public decimal ParameterOf(GeoVec2 point)
    {
        GeoFigureKind a = Kind;
        switch (a)
        {
        case GeoFigureKind.Segment:
        case GeoFigureKind.Ray:
        case GeoFigureKind.Line:
        case GeoFigureKind.Vector:
            {
                GeoVec2 direction = B - A;
                decimal lengthSquared = direction.LengthSquared;
                // A zero-length figure (A equal to B) returns 0 instead of dividing by zero.
                if (lengthSquared == decimal.Zero)
                {
                    return decimal.Zero;
                }
                // Projection that inverts PointAtParameter: for A=(0,0), B=(2,0) and point (1,0),
                // the result is (1,0)·(2,0)/4 = 0.5.
                return (point - A).Dot(direction) / lengthSquared;
            }
        case GeoFigureKind.Circle:
            return GeoMath.Atan2(point.Y - A.Y, point.X - A.X);
        case GeoFigureKind.Arc:
            {
                decimal startAngle = GeoMath.Atan2(B.Y - A.Y, B.X - A.X);
                decimal sweep = NormalizeSweep(GeoMath.Atan2(C.Y - A.Y, C.X - A.X) - startAngle, Ccw);
                // The point's angular offset is normalised in the same direction as the sweep, so
                // dividing gives a fraction of the arc. Points beyond the end give values above 1.
                decimal offset = NormalizeSweep(GeoMath.Atan2(point.Y - A.Y, point.X - A.X) - startAngle, Ccw);
                // The start point maps to 0 rather than to a full turn.
                if (offset == TwoPi || offset == -TwoPi)
                {
                    offset = decimal.Zero;
                }
                // The sweep cannot be zero here, because NormalizeSweep never returns zero.
                return offset / sweep;
            }
        default:
            return decimal.Zero;
        }
    }

    /// <summary>
    /// For counter-clockwise arcs the result lies in (0, TwoPi]; otherwise it lies in [-TwoPi, 0).
    /// A zero delta therefore becomes a full turn, so an arc whose start equals its end sweeps the
    /// whole circle.
    /// </summary>
    private static decimal NormalizeSweep(decimal rawDelta, bool ccw)
    {
        decimal a = rawDelta;
        if (ccw)
        {
            // The loops step by whole turns until the value falls inside the range. The number of
            // steps grows with how far rawDelta lies outside it.
            while (a <= decimal.Zero)
            {
                a += TwoPi;
            }
            while (a > TwoPi)
            {
                a -= TwoPi;
            }
        }
        else
        {
            while (a >= decimal.Zero)
            {
                a -= TwoPi;
            }
            while (a < -TwoPi)
            {
                a += TwoPi;
            }
        }
        return a;
    }
}
