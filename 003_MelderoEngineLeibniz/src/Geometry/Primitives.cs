/*
 * Immutable value records for passing lines in A·x + B·y + C form, slopes, and intersection
 * results tagged with a validity.
 */
namespace Meldero.Engine.Leibniz.Geometry;

public readonly record struct GeoLineEquation(
    decimal A,   // coefficient on x
    decimal B,   // coefficient on y
    decimal C    // constant term
);


public readonly record struct GeoSlope(
    bool IsVertical,
    decimal Value // ignored if IsVertical == true
);

public readonly record struct LineLineResult(
    GeoValidity Validity,
    GeoVec2 Point
);


/// <summary>
/// Count says how many of P0 and P1 hold real points; unused slots stay default.
/// </summary>
public readonly record struct TwoPointResult(
    GeoValidity Validity,
    int Count,          // 0, 1, or 2
    GeoVec2 P0,
    GeoVec2 P1
)
{
    /// <summary>
    /// Undefined and Degenerate differ only in validity, both with zero count.
    /// </summary>
    public static TwoPointResult Undefined =>
        new(GeoValidity.Undefined, 0, default, default);

    public static TwoPointResult Degenerate =>
        new(GeoValidity.Degenerate, 0, default, default);
}
