/*
 * Three distribution kinds pinned to the explicit values 0, 1 and 2.
 */
using Meldero.Build;

namespace Meldero.Engine.Leibniz.Numeric;

[ReactorObfuscation(Exclude = true)]
public enum Distribution { Normal = 0, Uniform = 1, Triangular = 2 }
