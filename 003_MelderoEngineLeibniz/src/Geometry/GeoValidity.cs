/*
 * Three validity states with explicit values 0 to 2, so default(GeoValidity) is Defined.
 */
namespace Meldero.Engine.Leibniz.Geometry;

public enum GeoValidity
{
    Defined = 0,

    Undefined = 1,

    Degenerate = 2
}
