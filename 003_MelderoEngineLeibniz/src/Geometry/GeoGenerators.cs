/*
 * Turns a geometry object's parent figures into its own figure. ValidateParents checks parent
 * kinds and counts, ResultKind fixes the output kind, and Evaluate switches on the generator to
 * produce a GeoEval. Evaluate reads parents by index in the order ValidateParents checks and does
 * not recheck their kinds, so it depends on that check having passed. Cases with two candidate
 * answers (circle intersections, tangents, two-line bisectors) choose one using the pin parameters
 * and the object's own previous Figure, so a result can depend on what the object held before. A
 * transform is held as a figure whose A and B are matrix columns and whose C is the translation;
 * the Create cases, ComposeAffines and ApplyTransform all share that layout.
 */
using System;
using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// The evaluation registry for <see cref="GeoGenerator"/> — the single place that knows
/// how a derived construction turns its parent figures into its own figure. Not a
/// service: a stateless per-generator function, plus the parent-shape rules
/// <see cref="ValidateParents"/> vets when an object is added to the document.
///
/// Covers the straightedge-and-compass constructions, the transformation kit and the
/// Expr host, which is evaluated through an IGeoExpressionEvaluator; Locus and
/// FunctionGraph return Undefined here.
/// </summary>
internal static class GeoGenerators
{
    /// <summary>
    /// Whether a generator accepts a parent of a given shape. Returns null when the
    /// shape is vetted, or a short reason when it is not.
    /// </summary>
    public static string? ValidateParents(GeoGenerator generator, IReadOnlyList<GeoFigureKind> parentKinds) =>
        generator switch
        {
            GeoGenerator.FreePoint => parentKinds.Count == 0 ? null : "a free point takes no parents",
            GeoGenerator.PointOnObject => parentKinds.Count == 1 && IsPath(parentKinds[0])
                ? null : "point-on-object takes one path parent (segment/ray/line/vector/circle/arc)",
            GeoGenerator.Segment or GeoGenerator.Ray or GeoGenerator.Line or GeoGenerator.Vector
                or GeoGenerator.CircleCenterPoint or GeoGenerator.Semicircle
                or GeoGenerator.Midpoint or GeoGenerator.PerpendicularBisector
                => TwoPoints(parentKinds),
            GeoGenerator.CircleCenterRadius => parentKinds.Count == 1 && parentKinds[0] == GeoFigureKind.Point
                ? null : "circle (centre + radius) takes one point parent",
            GeoGenerator.Arc3 => parentKinds.Count == 3 && AllPoints(parentKinds)
                ? null : "a 3-point arc takes three point parents (centre, start, end)",
            GeoGenerator.PerpendicularLine or GeoGenerator.ParallelLine or GeoGenerator.FootOfPerpendicular
                => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Point && IsLinear(parentKinds[1])
                    ? null : "this construction takes a point parent and a linear parent",
            GeoGenerator.LineLineIntersection => parentKinds.Count == 2 && IsLinear(parentKinds[0]) && IsLinear(parentKinds[1])
                ? null : "line-line intersection takes two linear parents",
            GeoGenerator.LineCircleIntersection => parentKinds.Count == 2 && IsLinear(parentKinds[0]) && parentKinds[1] == GeoFigureKind.Circle
                ? null : "line-circle intersection takes a linear parent and a circle parent",
            GeoGenerator.CircleCircleIntersection => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Circle && parentKinds[1] == GeoFigureKind.Circle
                ? null : "circle-circle intersection takes two circle parents",
            GeoGenerator.Centroid or GeoGenerator.Circumcenter or GeoGenerator.Incenter
                or GeoGenerator.Orthocenter or GeoGenerator.CircleThrough3
                => parentKinds.Count == 3 && AllPoints(parentKinds)
                    ? null : $"{generator} takes three point parents",
            GeoGenerator.AngleBisector3 => parentKinds.Count == 3 && AllPoints(parentKinds)
                ? null : "angle bisector (3-point) takes three point parents (arm1, vertex, arm2)",
            GeoGenerator.TangentFromPoint => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Point && parentKinds[1] == GeoFigureKind.Circle
                ? null : "tangent-from-point takes a point parent and a circle parent",
            GeoGenerator.AngleBisector2Lines => parentKinds.Count == 2 && IsLinear(parentKinds[0]) && IsLinear(parentKinds[1])
                ? null : "angle bisector (2-line) takes two linear parents",
            GeoGenerator.Polygon => parentKinds.Count >= 3 && AllPoints(parentKinds)
                ? null : "polygon takes at least three point parents",
            GeoGenerator.RegularNGon => parentKinds.Count == 2 && AllPoints(parentKinds)
                ? null : "regular n-gon takes two point parents (centre, vertex)",
            GeoGenerator.TranslateByVector => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Point && parentKinds[1] == GeoFigureKind.Vector
                ? null : "translate-by-vector takes a point parent and a vector parent",
            GeoGenerator.TranslateByDelta => parentKinds.Count == 1 && parentKinds[0] == GeoFigureKind.Point
                ? null : "translate-by-delta takes one point parent",
            GeoGenerator.RotatePoint or GeoGenerator.DilatePoint
                => TwoPoints(parentKinds),
            GeoGenerator.ReflectAcrossLine => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Point && IsLinear(parentKinds[1])
                ? null : "reflect-across-line takes a point parent and a linear parent",
            GeoGenerator.ReflectAcrossPoint => TwoPoints(parentKinds),
            GeoGenerator.CreateRotationTransform or GeoGenerator.CreateDilationTransform
                => parentKinds.Count == 1 && parentKinds[0] == GeoFigureKind.Point
                    ? null : $"{generator} takes one point parent (the centre)",
            GeoGenerator.CreateTranslationTransform => parentKinds.Count == 0
                ? null : "translation transform takes no parents",
            GeoGenerator.CreateReflectionTransform => parentKinds.Count == 1 && IsLinear(parentKinds[0])
                ? null : "reflection transform takes one linear parent (the axis)",
            GeoGenerator.ComposeTransforms => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Transform && parentKinds[1] == GeoFigureKind.Transform
                ? null : "compose-transforms takes two transform parents",
            GeoGenerator.ApplyTransform => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Point && parentKinds[1] == GeoFigureKind.Transform
                ? null : "apply-transform takes a point parent and a transform parent",
            GeoGenerator.Locus => parentKinds.Count == 2 && parentKinds[0] == GeoFigureKind.Point && parentKinds[1] == GeoFigureKind.Point
                ? null : "locus takes two point parents (driver PointOnObject, traced dependent point)",
            GeoGenerator.FunctionGraph => parentKinds.Count == 0 ? null : "a function-graph object takes no parents",
            GeoGenerator.Expr => parentKinds.Count == 0
                ? null : "an Expr object takes no parents",
            GeoGenerator.CircleCompass => parentKinds.Count == 3 && AllPoints(parentKinds)
                ? null : "circle-compass takes three point parents (center, endpointA, endpointB)",
            _ => $"unknown generator {generator}"
        };

    /// <summary>The figure kind a generator produces — fixed per generator.</summary>
    public static GeoFigureKind ResultKind(GeoGenerator generator) => generator switch
    {
        GeoGenerator.FreePoint or GeoGenerator.PointOnObject or GeoGenerator.Midpoint or GeoGenerator.FootOfPerpendicular
            or GeoGenerator.LineLineIntersection or GeoGenerator.LineCircleIntersection or GeoGenerator.CircleCircleIntersection
            => GeoFigureKind.Point,
        GeoGenerator.Segment => GeoFigureKind.Segment,
        GeoGenerator.Ray => GeoFigureKind.Ray,
        GeoGenerator.Line => GeoFigureKind.Line,
        GeoGenerator.Vector => GeoFigureKind.Vector,
        GeoGenerator.PerpendicularLine or GeoGenerator.ParallelLine or GeoGenerator.PerpendicularBisector => GeoFigureKind.Line,
        GeoGenerator.CircleCenterPoint or GeoGenerator.CircleCenterRadius => GeoFigureKind.Circle,
        GeoGenerator.Arc3 or GeoGenerator.Semicircle => GeoFigureKind.Arc,
        GeoGenerator.Centroid or GeoGenerator.Circumcenter or GeoGenerator.Incenter or GeoGenerator.Orthocenter => GeoFigureKind.Point,
        GeoGenerator.CircleThrough3 => GeoFigureKind.Circle,
        GeoGenerator.TangentFromPoint => GeoFigureKind.Line,
        GeoGenerator.AngleBisector3 or GeoGenerator.AngleBisector2Lines => GeoFigureKind.Line,
        GeoGenerator.Polygon or GeoGenerator.RegularNGon => GeoFigureKind.Polygon,
        GeoGenerator.TranslateByVector or GeoGenerator.TranslateByDelta or GeoGenerator.RotatePoint
            or GeoGenerator.ReflectAcrossLine or GeoGenerator.ReflectAcrossPoint or GeoGenerator.DilatePoint => GeoFigureKind.Point,
        GeoGenerator.CreateRotationTransform or GeoGenerator.CreateTranslationTransform or GeoGenerator.CreateReflectionTransform
            or GeoGenerator.CreateDilationTransform or GeoGenerator.ComposeTransforms => GeoFigureKind.Transform,
        GeoGenerator.ApplyTransform => GeoFigureKind.Point,
        GeoGenerator.Locus => GeoFigureKind.Locus,
        GeoGenerator.FunctionGraph => GeoFigureKind.Locus,
        GeoGenerator.Expr => GeoFigureKind.Point,
        GeoGenerator.CircleCompass => GeoFigureKind.Circle,
        _ => GeoFigureKind.Point
    };

    /// <summary>
    /// Evaluates one object from its parents' current figures. A parent that is not
    /// Defined makes the whole object Undefined; Undefined is also the answer for
    /// Locus and FunctionGraph, and for an Expr whose expression is missing or fails
    /// to evaluate.
    /// </summary>
    public static GeoEval Evaluate(GeoObject self, IReadOnlyList<GeoObject> parents, GeoTolerance tol, IGeoExpressionEvaluator expr)
    {
        // Runs before the switch so every case below can read parents[i].Figure without a null
        // test. An empty parent list passes straight through, as it does for FreePoint, Expr and
        // CreateTranslationTransform.
        foreach (GeoObject parent in parents)
        {
            // A parent that is Degenerate, Undefined or has no figure makes this object Undefined,
            // never Degenerate, so a failed parent stops evaluation here.
            if (parent.Validity != GeoValidity.Defined || parent.Figure == null)
            {
                return GeoEval.Undefined;
            }
        }
        // Each case relies on the parent count and order that ValidateParents vets. Degenerate
        // means the inputs exist but collapse into nothing usable. Undefined means there is no
        // result at all.
        switch (self.Generator)
        {
            case GeoGenerator.FreePoint:
            {
                // A free point's position comes only from its parameters. Without stored
                // coordinates it is Undefined rather than placed at the origin.
                GeoVec2? coords = self.Params.Coords;
                GeoVec2 point;
                if (coords.HasValue)
                {
                    point = coords.GetValueOrDefault();
                }
                else
                {
                    return GeoEval.Undefined;
                }
                return GeoEval.Ok(GeoFigure.Point(point));
            }
            case GeoGenerator.PointOnObject:
            {
                // A missing path parameter reads as 0, so the point sits wherever PointAtParameter
                // maps 0 on the parent path.
                decimal? nullable = self.Params.PathT;
                decimal p = nullable.GetValueOrDefault();
                return GeoEval.Ok(GeoFigure.Point(parents[0].Figure.PointAtParameter(p)));
            }
            case GeoGenerator.Segment:
            case GeoGenerator.Ray:
            case GeoGenerator.Line:
            case GeoGenerator.Vector:
            {
                // All four two-point linear figures use each parent's Anchor. Coincident anchors
                // give no direction, so they are Degenerate before any figure is built.
                GeoVec2 a = parents[0].Figure.Anchor;
                GeoVec2 b = parents[1].Figure.Anchor;
                if (tol.Coincident(a, b))
                {
                    return GeoEval.Degenerate;
                }
                // ResultKind maps the generator to Segment, Ray, Line or Vector, so this one
                // GeoFigure.Linear call serves all four, with a and b taken in parent order.
                return GeoEval.Ok(GeoFigure.Linear(GeoGenerators.ResultKind(self.Generator), a, b));
            }
            case GeoGenerator.Midpoint:
                // The midpoint of two coincident points is still that point, so unlike Segment
                // this case has no degeneracy test.
                return GeoEval.Ok(GeoFigure.Point(GeoOps.Midpoint(parents[0].Figure.Anchor, parents[1].Figure.Anchor)));
            case GeoGenerator.CircleCenterPoint:
            {
                GeoVec2 center = parents[0].Figure.Anchor;
                GeoVec2 rim = parents[1].Figure.Anchor;
                // The radius is the centre-to-rim distance, judged by tol.Sign against a scale
                // taken from both points. Only a nonzero sign yields a circle.
                decimal radius = center.DistanceTo(rim);
                decimal radiusScale = GeoTolerance.Magnitude(new GeoVec2[] { center, rim });
                if (tol.Sign(radius, radiusScale) != 0)
                {
                    return GeoEval.Ok(GeoFigure.Circle(center, radius));
                }
                return GeoEval.Degenerate;
            }
            case GeoGenerator.CircleCenterRadius:
            {
                GeoVec2 center2 = parents[0].Figure.Anchor;
                decimal? radius2 = self.Params.Radius;
                // A missing radius reads as 0. The sign test uses the radius's own size as scale
                // and requires a positive result, so both zero and a negative radius such as -2
                // end as Degenerate.
                decimal r = radius2.GetValueOrDefault();
                if (tol.Sign(r, Math.Abs(r)) > 0)
                {
                    return GeoEval.Ok(GeoFigure.Circle(center2, r));
                }
                return GeoEval.Degenerate;
            }
            case GeoGenerator.Arc3:
            {
                GeoVec2 center3 = parents[0].Figure.Anchor;
                GeoVec2 start = parents[1].Figure.Anchor;
                GeoVec2 end = parents[2].Figure.Anchor;
                // The radius is measured to the start point only. The end point feeds the scale
                // and goes to GeoFigure.Arc as given, and the arc is always built
                // counter-clockwise.
                decimal radius22 = center3.DistanceTo(start);
                decimal radiusScale2 = GeoTolerance.Magnitude(new GeoVec2[] { center3, start, end });
                if (tol.Sign(radius22, radiusScale2) != 0)
                {
                    return GeoEval.Ok(GeoFigure.Arc(center3, radius22, start, end, ccw: true));
                }
                return GeoEval.Degenerate;
            }
            case GeoGenerator.Semicircle:
            {
                // The two parents are the ends of a diameter. For (0,0) and (4,0) the centre is
                // (2,0) and the radius 2, and the arc runs counter-clockwise from the first point
                // to the second.
                GeoVec2 origin = parents[0].Figure.Anchor;
                GeoVec2 through = parents[1].Figure.Anchor;
                if (tol.Coincident(origin, through))
                {
                    return GeoEval.Degenerate;
                }
                GeoVec2 mid = GeoOps.Midpoint(origin, through);
                decimal radius3 = mid.DistanceTo(origin);
                return GeoEval.Ok(GeoFigure.Arc(mid, radius3, origin, through, ccw: true));
            }
            case GeoGenerator.PerpendicularLine:
            {
                // The first parent is the point the new line passes through. Only the second
                // parent's Direction is used, so where a segment or ray ends does not affect the
                // result. A false return from GeoOps becomes Degenerate.
                GeoVec2 foot = parents[0].Figure.Anchor;
                GeoVec2 d = parents[1].Figure.Direction;
                if (!GeoOps.TryPerpendicularLine(foot, d, out var figure))
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(figure);
            }
            case GeoGenerator.ParallelLine:
            {
                GeoVec2 through2 = parents[0].Figure.Anchor;
                GeoVec2 direction = parents[1].Figure.Direction;
                if (!GeoOps.TryParallelLine(through2, direction, out var figure2))
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(figure2);
            }
            case GeoGenerator.PerpendicularBisector:
            {
                // This is the bisector of the segment between the two anchors. A failed GeoOps
                // construction maps to Degenerate.
                GeoVec2 a2 = parents[0].Figure.Anchor;
                GeoVec2 b2 = parents[1].Figure.Anchor;
                if (!GeoOps.TryPerpendicularBisector(a2, b2, out var figure3))
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(figure3);
            }
            case GeoGenerator.FootOfPerpendicular:
            {
                // Only the linear parent's A and B are passed to GeoOps, so the kind of that
                // parent does not change how the foot is computed.
                GeoVec2 p2 = parents[0].Figure.Anchor;
                GeoFigure path = parents[1].Figure;
                if (!GeoOps.TryFootOfPerpendicular(p2, path.A, path.B, tol, out var foot2))
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(GeoFigure.Point(foot2));
            }
            case GeoGenerator.LineLineIntersection:
            {
                GeoFigure line = parents[0].Figure;
                GeoFigure line2 = parents[1].Figure;
                // A non-Defined intersection result passes through with its own validity, so the
                // choice between Degenerate and Undefined stays with IntersectLines.
                LineLineResult raw = GeoOps.IntersectLines(line.A, line.B, line2.A, line2.B, tol);
                if (raw.Validity != GeoValidity.Defined)
                {
                    return new GeoEval(raw.Validity, null);
                }
                return GeoEval.Ok(GeoFigure.Point(raw.Point));
            }
            case GeoGenerator.LineCircleIntersection:
            {
                GeoFigure line3 = parents[0].Figure;
                GeoFigure circle = parents[1].Figure;
                // The circle parent supplies its Anchor as centre and its Radius. ResolveBranch
                // narrows the up-to-two answers to one point.
                TwoPointResult raw2 = GeoOps.IntersectLineCircle(line3.A, line3.B, circle.Anchor, circle.Radius, tol);
                return ResolveBranch(self, raw2);
            }
            case GeoGenerator.CircleCircleIntersection:
            {
                GeoFigure c1 = parents[0].Figure;
                GeoFigure c2 = parents[1].Figure;
                TwoPointResult raw3 = GeoOps.IntersectCircles(c1.Anchor, c1.Radius, c2.Anchor, c2.Radius, tol);
                return ResolveBranch(self, raw3);
            }
            case GeoGenerator.Centroid:
            {
                GeoVec2 a3 = parents[0].Figure.Anchor;
                GeoVec2 b3 = parents[1].Figure.Anchor;
                GeoVec2 c = parents[2].Figure.Anchor;
                // This is the average of the three anchors: (0,0), (3,0), (0,3) give (1,1).
                // Collinear or coincident parents still give a point, so this case has no
                // Degenerate exit.
                return GeoEval.Ok(GeoFigure.Point(new GeoVec2((a3.X + b3.X + c.X) / 3m, (a3.Y + b3.Y + c.Y) / 3m)));
            }
            case GeoGenerator.Circumcenter:
            {
                GeoVec2 a4 = parents[0].Figure.Anchor;
                GeoVec2 b4 = parents[1].Figure.Anchor;
                GeoVec2 c2 = parents[2].Figure.Anchor;
                // Collinear vertices have no circumcentre, so they are rejected before any
                // bisector is built.
                if (tol.Collinear(a4, b4, c2))
                {
                    return GeoEval.Degenerate;
                }
                if (!GeoOps.TryPerpendicularBisector(a4, b4, out var bisector1))
                {
                    return GeoEval.Degenerate;
                }
                if (!GeoOps.TryPerpendicularBisector(b4, c2, out var bisector2))
                {
                    return GeoEval.Degenerate;
                }
                // The circumcentre is where the bisectors of AB and BC cross; two bisectors are
                // enough to fix the point.
                LineLineResult raw4 = GeoOps.IntersectLines(bisector1.A, bisector1.B, bisector2.A, bisector2.B, tol);
                if (raw4.Validity != GeoValidity.Defined)
                {
                    return new GeoEval(raw4.Validity, null);
                }
                return GeoEval.Ok(GeoFigure.Point(raw4.Point));
            }
            case GeoGenerator.Incenter:
            {
                GeoVec2 a5 = parents[0].Figure.Anchor;
                GeoVec2 b5 = parents[1].Figure.Anchor;
                GeoVec2 c3 = parents[2].Figure.Anchor;
                // Each side is named for the vertex it faces: sideA is |BC|, and so on. The
                // incentre is the side-weighted average of the vertices. For (0,0), (4,0), (0,3)
                // the sides are 5, 3 and 4 with sum 12, giving ((5*0+3*4+4*0)/12,
                // (5*0+3*0+4*3)/12) = (1,1).
                decimal sideA = b5.DistanceTo(c3);
                decimal sideB = c3.DistanceTo(a5);
                decimal sideC = a5.DistanceTo(b5);
                decimal sum = sideA + sideB + sideC;
                decimal sumScale = GeoTolerance.Magnitude(new GeoVec2[] { a5, b5, c3 });
                // Only a perimeter that tol.Sign reports as zero is Degenerate. Collinear but
                // distinct points still give a weighted point.
                if (tol.Sign(sum, sumScale) == 0)
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(GeoFigure.Point(new GeoVec2((sideA * a5.X + sideB * b5.X + sideC * c3.X) / sum, (sideA * a5.Y + sideB * b5.Y + sideC * c3.Y) / sum)));
            }
            case GeoGenerator.Orthocenter:
            {
                GeoVec2 a6 = parents[0].Figure.Anchor;
                GeoVec2 b6 = parents[1].Figure.Anchor;
                GeoVec2 c4 = parents[2].Figure.Anchor;
                if (tol.Collinear(a6, b6, c4))
                {
                    return GeoEval.Degenerate;
                }
                // The altitude from A runs through A perpendicular to BC, and the altitude from B
                // runs through B perpendicular to CA; where they cross is the orthocentre. For
                // (0,0), (4,0), (0,3) the right angle at A makes A itself the answer.
                GeoVec2 dirBC = c4 - b6;
                if (!GeoOps.TryPerpendicularLine(a6, dirBC, out var alt1))
                {
                    return GeoEval.Degenerate;
                }
                GeoVec2 dirCA = c4 - a6;
                if (!GeoOps.TryPerpendicularLine(b6, dirCA, out var alt2))
                {
                    return GeoEval.Degenerate;
                }
                LineLineResult raw5 = GeoOps.IntersectLines(alt1.A, alt1.B, alt2.A, alt2.B, tol);
                if (raw5.Validity != GeoValidity.Defined)
                {
                    return new GeoEval(raw5.Validity, null);
                }
                return GeoEval.Ok(GeoFigure.Point(raw5.Point));
            }
            case GeoGenerator.CircleThrough3:
            {
                GeoVec2 a7 = parents[0].Figure.Anchor;
                GeoVec2 b7 = parents[1].Figure.Anchor;
                GeoVec2 c5 = parents[2].Figure.Anchor;
                if (tol.Collinear(a7, b7, c5))
                {
                    return GeoEval.Degenerate;
                }
                // The circumcenter, then the circle through the first point with that radius.
                if (!GeoOps.TryPerpendicularBisector(a7, b7, out var bisectorC))
                {
                    return GeoEval.Degenerate;
                }
                if (!GeoOps.TryPerpendicularBisector(b7, c5, out var bisectorD))
                {
                    return GeoEval.Degenerate;
                }
                LineLineResult raw6 = GeoOps.IntersectLines(bisectorC.A, bisectorC.B, bisectorD.A, bisectorD.B, tol);
                if (raw6.Validity != GeoValidity.Defined)
                {
                    return new GeoEval(raw6.Validity, null);
                }
                // The radius is the circumcentre's distance to the first vertex. A radius that
                // tol.Sign reports as zero, at the scale of all three vertices, is Degenerate.
                GeoVec2 cc = raw6.Point;
                decimal ccRadius = cc.DistanceTo(a7);
                decimal ccScale = GeoTolerance.Magnitude(new GeoVec2[] { a7, b7, c5 });
                if (tol.Sign(ccRadius, ccScale) == 0)
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(GeoFigure.Circle(raw6.Point, ccRadius));
            }
            case GeoGenerator.TangentFromPoint:
            {
                GeoVec2 external = parents[0].Figure.Anchor;
                GeoFigure circle2 = parents[1].Figure;
                GeoVec2 center = circle2.Anchor;
                decimal radius = circle2.Radius;
                // Compares the point's distance from the centre with the radius. A negative sign
                // means the point is inside the circle, where no tangent exists, so the result is
                // Undefined rather than Degenerate.
                decimal extFromCenter = external.DistanceTo(center);
                decimal extScale = GeoTolerance.Magnitude(new GeoVec2[] { external, center });
                int posVsRadius = tol.Sign(extFromCenter - radius, extScale);
                if (posVsRadius < 0)
                {
                    return GeoEval.Undefined;
                }
                // A point on the circle has exactly one tangent: the line through it along Perp of
                // the unit radius direction.
                if (posVsRadius == 0)
                {
                    GeoVec2 dirOnCircle = external - center;
                    if (!dirOnCircle.TryNormalize(out var unit))
                    {
                        return GeoEval.Degenerate;
                    }
                    return GeoEval.Ok(GeoFigure.Line(external, external + unit.Perp));
                }
                // From an outside point, the touch points are where the circle meets a helper
                // circle whose diameter runs from the point to the centre, because the angle at a
                // touch point is a right angle. For centre (0,0), radius 1 and point (2,0), the
                // helper circle has centre (1,0) and radius 1, and the two circles meet at (0.5,
                // ±0.866).
                GeoVec2 mid = GeoOps.Midpoint(external, center);
                decimal halfDist = extFromCenter / 2m;
                TwoPointResult raw = GeoOps.IntersectCircles(center, radius, mid, halfDist, tol);
                if (raw.Validity != GeoValidity.Defined)
                {
                    return GeoEval.Undefined;
                }
                GeoVec2? reference;
                // When no near point is pinned, the reference is the previous line's B, the second
                // point it was built through. This keeps the tangent nearer that point as the
                // parents move.
                if (self.Figure?.Kind == GeoFigureKind.Line)
                {
                    reference = self.Figure.B;
                }
                else
                {
                    GeoVec2? nullable = null;
                    reference = nullable;
                }
                GeoVec2 tangentPoint;
                // Index mode picks P0 or P1 by BranchIndex, and NearPoint mode picks whichever is
                // nearer the stored point. Otherwise the previous B is the reference, and if there
                // is no previous line, Nearer falls back to BranchIndex.
                switch (self.Params.PinMode)
                {
                    case BranchPinMode.Index:
                        tangentPoint = (self.Params.BranchIndex == 0) ? raw.P0 : raw.P1;
                        break;
                    case BranchPinMode.NearPoint:
                        tangentPoint = Nearer(self.Params.NearPoint, raw.P0, raw.P1, self.Params.BranchIndex);
                        break;
                    default:
                        tangentPoint = Nearer(reference, raw.P0, raw.P1, self.Params.BranchIndex);
                        break;
                }
                GeoVec2 tangentP = tangentPoint;
                // The line runs from the external point through the chosen touch point. If the two
                // coincide within tolerance, no line is built.
                if (!tol.Coincident(external, tangentP))
                {
                    return GeoEval.Ok(GeoFigure.Line(external, tangentP));
                }
                return GeoEval.Degenerate;
            }
            case GeoGenerator.AngleBisector3:
            {
                GeoVec2 arm1 = parents[0].Figure.Anchor;
                GeoVec2 vertex = parents[1].Figure.Anchor;
                GeoVec2 arm2 = parents[2].Figure.Anchor;
                // Both arms are measured from the vertex. An arm point sitting on the vertex
                // leaves no angle, so a zero length on either arm is Degenerate.
                GeoVec2 dir1 = arm1 - vertex;
                GeoVec2 dir2 = arm2 - vertex;
                decimal angleScale = GeoTolerance.Magnitude(new GeoVec2[] { arm1, vertex, arm2 });
                if (tol.Sign(dir1.Length, angleScale) == 0 || tol.Sign(dir2.Length, angleScale) == 0)
                {
                    return GeoEval.Degenerate;
                }
                if (!dir1.TryNormalize(out var unit1))
                {
                    return GeoEval.Degenerate;
                }
                if (!dir2.TryNormalize(out var unit2))
                {
                    return GeoEval.Degenerate;
                }
                // Adding the two unit arms gives the bisector direction: arms along (1,0) and
                // (0,1) give (1,1). When the arms point opposite ways the sum cannot be
                // normalised, and the bisector of that straight angle is perpendicular to the
                // first arm.
                GeoVec2 sum = unit1 + unit2;
                if (!sum.TryNormalize(out _))
                {
                    sum = unit1.Perp;
                }
                // The direction goes in without normalising; the result is the line through the
                // vertex along it.
                if (!GeoOps.TryParallelLine(vertex, sum, out var bisector))
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(bisector);
            }
            case GeoGenerator.AngleBisector2Lines:
            {
                GeoFigure line = parents[0].Figure;
                GeoFigure line2 = parents[1].Figure;
                // Both bisectors pass through the lines' crossing, so lines with no single
                // crossing end here with the intersection's own validity.
                LineLineResult raw = GeoOps.IntersectLines(line.A, line.B, line2.A, line2.B, tol);
                if (raw.Validity != GeoValidity.Defined)
                {
                    return new GeoEval(raw.Validity, null);
                }
                GeoVec2 d1 = line.Direction;
                GeoVec2 d2 = line2.Direction;
                if (!d1.TryNormalize(out var unit1))
                {
                    return GeoEval.Degenerate;
                }
                if (!d2.TryNormalize(out var unit2))
                {
                    return GeoEval.Degenerate;
                }
                // For unit directions u1 and u2, u1 + u2 and u1 - u2 are the two perpendicular
                // bisector directions. For the x and y axes they are (1,1) and (1,-1).
                GeoVec2 bothBisectors1 = unit1 + unit2;
                GeoVec2 bothBisectors2 = unit1 - unit2;
                GeoVec2? priorPoint;
                // When no near point is pinned, the previous line's B serves as the reference, so
                // the bisector chosen last time is kept as the lines move.
                if (self.Figure?.Kind == GeoFigureKind.Line)
                {
                    priorPoint = self.Figure.B;
                }
                else
                {
                    GeoVec2? nullable = null;
                    priorPoint = nullable;
                }
                GeoVec2 bisectorDir;
                // In Index mode, or when no reference point exists, BranchIndex 0 selects the sum
                // direction and any other value selects the difference.
                if (self.Params.PinMode == BranchPinMode.Index)
                {
                    bisectorDir = (self.Params.BranchIndex == 0) ? bothBisectors1 : bothBisectors2;
                }
                else if (!((self.Params.PinMode == BranchPinMode.NearPoint) ? self.Params.NearPoint : priorPoint).HasValue)
                {
                    bisectorDir = (self.Params.BranchIndex == 0) ? bothBisectors1 : bothBisectors2;
                }
                else
                {
                    // Otherwise the reference is compared with a point one step along each
                    // candidate from the crossing. A tie goes to the sum direction because the
                    // test is <=.
                    GeoVec2 endA = raw.Point + bothBisectors1;
                    GeoVec2 endB = raw.Point + bothBisectors2;
                    GeoVec2 nullable2 = ((self.Params.PinMode == BranchPinMode.NearPoint) ? self.Params.NearPoint : priorPoint).Value;
                    decimal dA = nullable2.DistanceSquaredTo(endA);
                    nullable2 = ((self.Params.PinMode == BranchPinMode.NearPoint) ? self.Params.NearPoint : priorPoint).Value;
                    bisectorDir = ((dA <= nullable2.DistanceSquaredTo(endB)) ? bothBisectors1 : bothBisectors2);
                }
                if (!GeoOps.TryParallelLine(raw.Point, bisectorDir, out var bisector))
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(bisector);
            }
            case GeoGenerator.Polygon:
            {
                // Vertices follow parent order, one per parent, so reordering the parents reorders
                // the polygon's edges.
                List<GeoVec2> vertices = new List<GeoVec2>(parents.Count);
                foreach (GeoObject t in parents)
                {
                    vertices.Add(t.Figure.Anchor);
                }
                return GeoEval.Ok(GeoFigure.Polygon(vertices));
            }
            case GeoGenerator.RegularNGon:
            {
                GeoVec2 center = parents[0].Figure.Anchor;
                GeoVec2 through = parents[1].Figure.Anchor;
                // A missing vertex count reads as 0 and, like 1 or 2, is Degenerate.
                int k = self.Params.NGon.GetValueOrDefault();
                if (k < 3)
                {
                    return GeoEval.Degenerate;
                }
                decimal radius = center.DistanceTo(through);
                decimal radiusScale = GeoTolerance.Magnitude(new GeoVec2[] { center, through });
                if (tol.Sign(radius, radiusScale) == 0)
                {
                    return GeoEval.Degenerate;
                }
                // Vertices start at the angle of the through point around the centre and step by
                // equal angles. With k = 4, centre (0,0) and through (1,0), the vertices are
                // (1,0), (0,1), (-1,0), (0,-1), up to GeoMath rounding.
                decimal baseAngle = GeoMath.Atan2(through.Y - center.Y, through.X - center.X);
                // 2π divided into k equal steps.
                decimal step = 6.2831853071795864769252867666m / k;
                List<GeoVec2> ring = new List<GeoVec2>(k);
                for (int i = 0; i < k; i++)
                {
                    decimal angle = baseAngle + (step * (decimal)i);
                    ring.Add(new GeoVec2(center.X + (radius * GeoMath.Cos(angle)), center.Y + (radius * GeoMath.Sin(angle))));
                }
                return GeoEval.Ok(GeoFigure.Polygon(ring));
            }
            case GeoGenerator.TranslateByVector:
            {
                GeoVec2 point = parents[0].Figure.Anchor;
                GeoFigure vector = parents[1].Figure;
                // The vector parent supplies B minus A as the offset, so where the vector is drawn
                // does not matter.
                return GeoEval.Ok(GeoFigure.Point(point + (vector.B - vector.A)));
            }
            case GeoGenerator.TranslateByDelta:
            {
                GeoVec2 point2 = parents[0].Figure.Anchor;
                GeoVec2? nullable2 = self.Params.Delta;
                // A missing delta reads as the origin, which leaves the point where it is.
                GeoVec2 delta = nullable2.HasValue ? nullable2.GetValueOrDefault() : GeoVec2.Origin;
                return GeoEval.Ok(GeoFigure.Point(point2 + delta));
            }
            case GeoGenerator.RotatePoint:
            {
                GeoVec2 center = parents[0].Figure.Anchor;
                GeoVec2 point3 = parents[1].Figure.Anchor;
                decimal? angle = self.Params.Angle;
                // A missing angle reads as 0, which leaves the point unmoved. The offset from the
                // centre is turned by the rotation matrix: with angle π/2, an offset of (1,0)
                // becomes (0,1).
                decimal a = angle.GetValueOrDefault();
                decimal cosA = GeoMath.Cos(a);
                decimal sinA = GeoMath.Sin(a);
                GeoVec2 d = point3 - center;
                GeoVec2 rotated = new GeoVec2((cosA * d.X) - (sinA * d.Y), (sinA * d.X) + (cosA * d.Y));
                return GeoEval.Ok(GeoFigure.Point(center + rotated));
            }
            case GeoGenerator.ReflectAcrossLine:
            {
                GeoVec2 point4 = parents[0].Figure.Anchor;
                GeoFigure line = parents[1].Figure;
                // The mirror image is the point pushed through the foot by the same distance
                // again. For (1,1) across the x-axis, the foot is (1,0) and the image is 2*(1,0) -
                // (1,1) = (1,-1).
                if (!GeoOps.TryFootOfPerpendicular(point4, line.A, line.B, tol, out var foot))
                {
                    return GeoEval.Degenerate;
                }
                return GeoEval.Ok(GeoFigure.Point((2m * foot) - point4));
            }
            case GeoGenerator.ReflectAcrossPoint:
            {
                GeoVec2 point5 = parents[0].Figure.Anchor;
                GeoVec2 center = parents[1].Figure.Anchor;
                // This reflects the first parent through the second: (1,2) through (0,0) becomes
                // (-1,-2).
                return GeoEval.Ok(GeoFigure.Point((2m * center) - point5));
            }
            case GeoGenerator.DilatePoint:
            {
                GeoVec2 center = parents[0].Figure.Anchor;
                GeoVec2 point6 = parents[1].Figure.Anchor;
                decimal? scale = self.Params.Scale;
                // A missing scale means 1, the identity. The point moves along the ray from the
                // centre by factor k: with k = 2, (3,1) about (1,1) goes to (5,1).
                decimal k = ((scale != null) ? scale.GetValueOrDefault() : 1m);
                return GeoEval.Ok(GeoFigure.Point(center + (k * (point6 - center))));
            }
            case GeoGenerator.CreateRotationTransform:
            {
                GeoVec2 center = parents[0].Figure.Anchor;
                decimal? angle = self.Params.Angle;
                decimal a = angle.GetValueOrDefault();
                decimal cosA = GeoMath.Cos(a);
                decimal sinA = GeoMath.Sin(a);
                // The matrix is held as two columns plus a translation, the layout ComposeAffines
                // reads. A translation of centre minus R·centre makes the centre a fixed point of
                // the rotation.
                GeoVec2 matCol1 = new GeoVec2(cosA, sinA);
                GeoVec2 matCol2 = new GeoVec2(-sinA, cosA);
                decimal translateX = center.X - ((cosA * center.X) - (sinA * center.Y));
                decimal translateY = center.Y - ((sinA * center.X) + (cosA * center.Y));
                return GeoEval.Ok(GeoFigure.Transform(matCol1, matCol2, new GeoVec2(translateX, translateY)));
            }
            case GeoGenerator.CreateTranslationTransform:
            {
                GeoVec2? nullable2 = self.Params.Delta;
                GeoVec2 delta = nullable2.HasValue ? nullable2.GetValueOrDefault() : GeoVec2.Origin;
                // These are identity columns with the delta as translation, so a missing delta
                // gives the identity transform.
                GeoVec2 identityCol1 = new GeoVec2(1m, 0m);
                GeoVec2 identityCol2 = new GeoVec2(0m, 1m);
                return GeoEval.Ok(GeoFigure.Transform(identityCol1, identityCol2, delta));
            }
            case GeoGenerator.CreateReflectionTransform:
            {
                GeoFigure line = parents[0].Figure;
                // The axis's unit direction u gives the reflection matrix, with entries ux²-uy²
                // and 2·ux·uy. A direction that cannot be normalised is Degenerate.
                if (!line.Direction.TryNormalize(out var u))
                {
                    return GeoEval.Degenerate;
                }
                decimal ux = u.X;
                decimal uy = u.Y;
                decimal a = ux * ux - uy * uy;
                decimal b = 2m * ux * uy;
                decimal c = 2m * ux * uy;
                decimal d = uy * uy - ux * ux;
                GeoVec2 c1 = new GeoVec2(a, c);
                GeoVec2 c2 = new GeoVec2(b, d);
                // A translation of p minus M·p keeps the axis point A fixed. For the axis y = 1
                // with A = (0,1) and u = (1,0), M flips y and the translation is (0,2), so (x, y)
                // maps to (x, 2 - y).
                GeoVec2 p = line.A;
                decimal translateX = p.X - (a * p.X + b * p.Y);
                decimal translateY = p.Y - (c * p.X + d * p.Y);
                return GeoEval.Ok(GeoFigure.Transform(c1, c2, new GeoVec2(translateX, translateY)));
            }
            case GeoGenerator.CreateDilationTransform:
            {
                GeoVec2 center = parents[0].Figure.Anchor;
                decimal? scale = self.Params.Scale;
                decimal k = ((scale != null) ? scale.GetValueOrDefault() : 1m);
                GeoVec2 c1 = new GeoVec2(k, 0m);
                GeoVec2 c2 = new GeoVec2(0m, k);
                // This scales uniformly by k, and a translation of centre·(1 - k) keeps the centre
                // fixed. Centre (1,1) with k = 2 gives translation (-1,-1), and (1,1) maps to
                // (2-1, 2-1) = (1,1).
                GeoVec2 t = new GeoVec2(center.X * (1m - k), center.Y * (1m - k));
                return GeoEval.Ok(GeoFigure.Transform(c1, c2, t));
            }
            case GeoGenerator.ComposeTransforms:
            {
                // Parent order matters: the first transform is applied first and the second after
                // it.
                GeoFigure inner = parents[0].Figure;
                GeoFigure outer = parents[1].Figure;
                return GeoEval.Ok(ComposeAffines(inner, outer));
            }
            case GeoGenerator.ApplyTransform:
            {
                GeoVec2 point7 = parents[0].Figure.Anchor;
                GeoFigure transform = parents[1].Figure;
                // The point is mapped by the transform figure's own ApplyAffine.
                return GeoEval.Ok(GeoFigure.Point(transform.ApplyAffine(point7)));
            }
            case GeoGenerator.Locus:
                return GeoEval.Undefined;
            case GeoGenerator.FunctionGraph:
                return GeoEval.Undefined;
            case GeoGenerator.Expr:
            {
                // The expression is evaluated by key with an empty variable map. Its number
                // becomes the x coordinate of a point on the x-axis, so 2.5 gives (2.5, 0).
                string key = self.Params.ExpressionKey;
                if (key == null)
                {
                    return GeoEval.Undefined;
                }
                decimal value;
                if (!expr.TryEvaluateExpression(key, new Dictionary<string, decimal>(), out value))
                {
                    return GeoEval.Undefined;
                }
                return GeoEval.Ok(GeoFigure.Point(new GeoVec2(value, 0m)));
            }
            case GeoGenerator.CircleCompass:
            {
                GeoVec2 center = parents[0].Figure.Anchor;
                GeoVec2 a = parents[1].Figure.Anchor;
                GeoVec2 b = parents[2].Figure.Anchor;
                // This is a compass transfer: the radius is the distance between the second and
                // third parents, drawn around the first. Centre (5,5) with A = (0,0) and B = (3,4)
                // gives radius 5. Coincident A and B give a zero radius, which is Degenerate.
                decimal radius = a.DistanceTo(b);
                decimal radiusScale = GeoTolerance.Magnitude(new GeoVec2[] { center, a, b });
                if (tol.Sign(radius, radiusScale) != 0)
                {
                    return GeoEval.Ok(GeoFigure.Circle(center, radius));
                }
                return GeoEval.Degenerate;
            }
            // Any generator not listed above evaluates to Undefined.
            default:
                return GeoEval.Undefined;
        }
    }

    /// <summary>
    /// Narrows a two-answer intersection to one point. A non-Defined result passes through with no
    /// figure, and a single answer is taken directly as P0.
    /// </summary>
    private static GeoEval ResolveBranch(GeoObject self, TwoPointResult r)
    {
        if (r.Validity != GeoValidity.Defined)
        {
            return new GeoEval(r.Validity, null);
        }
        if (r.Count == 1)
        {
            return GeoEval.Ok(GeoFigure.Point(r.P0));
        }
        GeoVec2 chosen;
        // These are the same pin rules as the tangent case, except that the default reference is
        // the object's own previous point. This keeps the intersection on the branch nearer where
        // it last was.
        switch (self.Params.PinMode)
        {
            case BranchPinMode.Index:
                chosen = ((self.Params.BranchIndex == 0) ? r.P0 : r.P1);
                break;
            case BranchPinMode.NearPoint:
                chosen = Nearer(self.Params.NearPoint, r.P0, r.P1, self.Params.BranchIndex);
                break;
            default:
                chosen = Nearer((self.Figure == null) ? new GeoVec2?() : self.Figure.Anchor, r.P0, r.P1, self.Params.BranchIndex);
                break;
        }
        return GeoEval.Ok(GeoFigure.Point(chosen));
    }

    private static GeoVec2 Nearer(GeoVec2? reference, GeoVec2 p0, GeoVec2 p1, int fallbackIndex)
    {
        // With no reference, fallbackIndex 0 gives p0 and any other value gives p1.
        if (!reference.HasValue)
        {
            if (fallbackIndex != 0)
            {
                return p1;
            }
            return p0;
        }
        GeoVec2 nullable = reference.GetValueOrDefault();
        // Squared distances are enough to compare nearness. The <= test sends a tie to p0.
        decimal d0 = nullable.DistanceSquaredTo(p0);
        nullable = reference.GetValueOrDefault();
        if (!(d0 <= nullable.DistanceSquaredTo(p1)))
        {
            return p1;
        }
        return p0;
    }

    /// <summary>
    /// Composes two transforms held as columns A, B and translation C. For example, take inner as a
    /// translation by (1,0) and outer as a rotation by π/2 about the origin. The columns become the
    /// rotation's (0,1) and (-1,0), and the translation becomes (0,1), so the origin goes to (1,0)
    /// and then to (0,1).
    /// </summary>
    private static GeoFigure ComposeAffines(GeoFigure inner, GeoFigure outer)
    {
        // inner is applied first, then outer: the columns are outer's matrix times inner's
        // columns, and the translation is outer applied to inner's translation.
        decimal colA1 = outer.A.X * inner.A.X + outer.B.X * inner.A.Y;
        decimal colA2 = outer.A.Y * inner.A.X + outer.B.Y * inner.A.Y;
        decimal colB1 = outer.A.X * inner.B.X + outer.B.X * inner.B.Y;
        decimal colB2 = outer.A.Y * inner.B.X + outer.B.Y * inner.B.Y;
        decimal trX = outer.A.X * inner.C.X + outer.B.X * inner.C.Y + outer.C.X;
        decimal trY = outer.A.Y * inner.C.X + outer.B.Y * inner.C.Y + outer.C.Y;
        return GeoFigure.Transform(new GeoVec2(colA1, colA2), new GeoVec2(colB1, colB2), new GeoVec2(trX, trY));
    }

    /// <summary>
    /// Path parents for PointOnObject are the linear kinds plus circles and arcs.
    /// </summary>
    private static bool IsPath(GeoFigureKind kind) => IsLinear(kind) || kind == GeoFigureKind.Circle || kind == GeoFigureKind.Arc;

    /// <summary>
    /// These four kinds count as linear in every parent rule above.
    /// </summary>
    private static bool IsLinear(GeoFigureKind kind) =>
        kind is GeoFigureKind.Segment or GeoFigureKind.Ray or GeoFigureKind.Line or GeoFigureKind.Vector;

    /// <summary>
    /// Returns true for an empty list, so each caller pairs it with a count check.
    /// </summary>
    private static bool AllPoints(IReadOnlyList<GeoFigureKind> kinds)
    {
        foreach (GeoFigureKind k in kinds)
        {
            if (k != GeoFigureKind.Point)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Shared rule for two-point constructions. A wrong count and a non-point parent get the same
    /// message.
    /// </summary>
    private static string? TwoPoints(IReadOnlyList<GeoFigureKind> kinds)
    {
        if (kinds.Count != 2 || !AllPoints(kinds))
        {
            return "this construction takes two point parents";
        }
        return null;
    }

    /// <summary>
    /// The outcome of evaluating one object. <see cref="Validity"/> is Defined,
    /// Degenerate (the object no longer makes sense — coincident chosen points,
    /// collinear three), or Undefined (no result here at all — parallel lines,
    /// a circle off the line, a parent that is not Defined); <see cref="Figure"/>
    /// is null unless Defined.
    /// </summary>
    public readonly record struct GeoEval(GeoValidity Validity, GeoFigure? Figure)
    {
        public static GeoEval Undefined => new(GeoValidity.Undefined, null);

        public static GeoEval Degenerate => new(GeoValidity.Degenerate, null);

        /// <summary>
        /// Ok is the only factory that carries a figure; Undefined and Degenerate always hold null.
        /// </summary>
        public static GeoEval Ok(GeoFigure figure) => new(GeoValidity.Defined, figure);
    }
}
