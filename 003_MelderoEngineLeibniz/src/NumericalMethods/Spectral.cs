using System.Numerics;
using Meldero.Engine.Leibniz.NumericalMethods;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// The spectral transforms. <see cref="Fft"/> is the unitary forward FFT; <see cref="Ifft"/> the inverse;
/// <see cref="Dft"/> the direct O(n²) unitary DFT.
/// </summary>
internal static class Spectral
{
    /// <summary>Forward unitary FFT: <c>X[k] = (1/√n)·Σ x[j]·e^{-2πijk/n}</c> — unitary on ℂⁿ.
    /// Computed by <c>MathNetGuard.FftPort</c> and rescaled to the unitary convention.</summary>
    public static Complex[] Fft(Complex[] samples, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var n = samples.Length;
        // An empty input gives n = 0, and the 1/√0 scale becomes infinity.
        var raw = MathNetGuard.FftPort.Forward(samples, ct);
        var scale = 1.0 / Math.Sqrt(n);
        return Scale(raw, scale);
    }

    /// <summary>Inverse unitary FFT: <c>x[j] = (1/√n)·Σ X[k]·e^{+2πijk/n}</c>.</summary>
    public static Complex[] Ifft(Complex[] spectrum, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spectrum);
        var n = spectrum.Length;
        var raw = MathNetGuard.FftPort.Inverse(spectrum, ct);
        // Multiplying by √n turns the port's 1/n scaling into 1/√n; example: n = 4, 1/4·2 = 1/2.
        var scale = Math.Sqrt(n);
        // The port's Inverse yields \frac{1}{n}·Σ X[k]·e^{+2πijk/n}; we want \frac{1}{\sqrt n}·Σ …
        return Scale(raw, scale);
    }

    /// <summary>The general (any-length) unitary DFT, computed directly in O(n²). Same sign/scale
    /// convention as <see cref="Fft"/>: the unitary DFT scales by <c>1/√n</c>.</summary>
    public static Complex[] Dft(Complex[] samples, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var n = samples.Length;
        var output = new Complex[n];
        var scale = 1.0 / Math.Sqrt(n);
        for (var k = 0; k < n; k++)
        {
            var acc = Complex.Zero;
            for (var j = 0; j < n; j++)
            {
                // Example: n = 4, k = 1, j = 1 gives θ = −π/2 and a twiddle of −i.
                var theta = -2.0 * Math.PI * k * j / n;
                var tw = new Complex(Math.Cos(theta), Math.Sin(theta));
                acc += samples[j] * tw;
            }
            output[k] = acc * scale;
            // Cancellation is checked once per output bin, so at worst one O(n) row finishes after
            // the request.
            ct.ThrowIfCancellationRequested();
        }
        return output;
    }

    private static Complex[] Scale(Complex[] data, double scale)
    {
        var output = new Complex[data.Length];
        // Writes into a new array; the input is never modified.
        for (var index = 0; index < data.Length; index++) output[index] = data[index] * scale;
        return output;
    }
}
