using System.Numerics;

namespace Meldero.Engine.Leibniz.MathNetGuard;

/// <summary>
/// Discrete Fourier transform (forward and inverse) with cooperative cancellation.
///
/// <para>A power-of-two length runs the in-place radix-2 decimation-in-time transform; any other
/// length runs <see cref="Bluestein"/>. <c>n &lt;= 1</c> is a copy. The caller's array is never
/// mutated; the returned array is always a fresh allocation.</para>
///
/// <para><c>ct.ThrowIfCancellationRequested()</c> is checked once per butterfly stage in
/// <see cref="Radix2"/>, which also covers the three <see cref="Radix2"/> passes inside
/// <see cref="Bluestein"/>.</para>
///
/// <para>The inverse applies the 1/n normalization once, in <see cref="Inverse"/>, after the
/// core runs.</para>
/// </summary>
internal static class FftPort
{
    /// <summary>
    /// Forward discrete Fourier transform (no scaling) of <paramref name="input"/>, with
    /// <paramref name="ct"/> threaded into every butterfly-stage loop.
    /// </summary>
    public static Complex[] Forward(Complex[] input, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(input);
        var n = input.Length;
        if (n <= 1)
        {
            // Lengths 0 and 1 are their own transform, but a clone still keeps the caller's array
            // untouched.
            return (Complex[])input.Clone();
        }

        var data = (Complex[])input.Clone();
        if (IsPowerOfTwo(n))
        {
            Radix2(data, inverse: false, ct);
            return data;
        }

        // Bluestein returns a new array, so the clone in data is only its input.
        return Bluestein(data, inverse: false, ct);
    }

    /// <summary>
    /// Inverse discrete Fourier transform (with 1/n normalization) of
    /// <paramref name="input"/>, with <paramref name="ct"/> threaded into every butterfly-stage
    /// loop.
    /// </summary>
    public static Complex[] Inverse(Complex[] input, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(input);
        var n = input.Length;
        if (n <= 1)
        {
            return (Complex[])input.Clone();
        }

        var data = (Complex[])input.Clone();
        if (IsPowerOfTwo(n))
        {
            Radix2(data, inverse: true, ct);
        }
        else
        {
            // Bluestein allocates its result, so data must be reassigned here, unlike the in-place
            // Radix2 path.
            data = Bluestein(data, inverse: true, ct);
        }

        // 1/n normalization, applied once, here — after the core runs.
        for (var i = 0; i < n; i++)
        {
            // Example: an inverse of length 4 divides every element by 4 so the forward then
            // inverse round trip returns the input.
            data[i] /= n;
        }

        return data;
    }

    /// <summary>
    /// Zero and negatives are rejected; n &amp; (n - 1) clears the lowest set bit, leaving zero
    /// only for a single set bit.
    /// </summary>
    internal static bool IsPowerOfTwo(int n) => n > 0 && (n & (n - 1)) == 0;

    /// <summary>
    /// In-place, bit-reversal-ordered radix-2 decimation-in-time FFT (not recursive — processes
    /// a whole level at a time). The inverse direction is unscaled.
    /// </summary>
    private static void Radix2(Complex[] a, bool inverse, CancellationToken ct)
    {
        var n = a.Length;

        // bit-reverse reorder.
        var j = 0;
        for (var i = 1; i < n; i++)
        {
            // Increments j as a bit-reversed counter: clear leading set bits from the top, then
            // set the first clear one.
            var bit = n >> 1;

            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }

            j ^= bit;

            // Swapping only when i < j keeps each pair from being swapped twice.
            if (i < j)
            {
                (a[i], a[j]) = (a[j], a[i]);
            }
        }

        // Forward = -1, Inverse = +1.
        var sign = inverse ? 1.0 : -1.0;
        for (var len = 2; len <= n; len <<= 1)
        {
            // The check runs once per level, log2(n) times, so cancellation waits for at most one
            // full level of butterflies.
            ct.ThrowIfCancellationRequested();
            var ang = (sign * 2.0 * Math.PI) / len;
            var wlen = new Complex(Math.Cos(ang), Math.Sin(ang));
            for (var i = 0; i < n; i += len)
            {
                var w = Complex.One;
                for (var k = 0; k < len / 2; k++)
                {
                    var y = a[i + k];
                    var x = a[i + k + (len / 2)] * w;
                    a[i + k] = y + x;
                    a[i + k + (len / 2)] = y - x;
                    // The twiddle is advanced by repeated multiplication, so rounding error grows
                    // with len / 2.
                    w *= wlen;
                }
            }
        }
    }

    /// <summary>
    /// Bluestein's chirp-z algorithm for non-power-of-two lengths. The three internal
    /// <see cref="Radix2"/> passes all run with <paramref name="ct"/> threaded in.
    /// </summary>
    private static Complex[] Bluestein(Complex[] input, bool inverse, CancellationToken ct)
    {
        var n = input.Length;

        // Chirp: e^(i * sign * pi * k^2 / n), with sign = +1 (inverse) / -1 (forward).
        var sign = inverse ? 1.0 : -1.0;
        var chirp = new Complex[n];
        for (var k = 0; k < n; k++)
        {
            // k squared is reduced mod 2n in long arithmetic: the chirp angle has period 2n in k²,
            // and the reduction keeps the angle small and avoids int overflow for large k.
            var kk = ((long)k * k) % (2L * n);
            var angle = sign * Math.PI * kk / n;
            chirp[k] = new Complex(Math.Cos(angle), Math.Sin(angle));
        }

        var m = 1;
        // m is the smallest power of two at or above 2n - 1, so the circular convolution does not
        // wrap into live values. Example: n = 5 gives m = 16.
        for (; m < ((2 * n) - 1); m <<= 1)
        {
        }

        var a = new Complex[m];
        var b = new Complex[m];

        for (var k = 0; k < n; k++)
        {
            a[k] = input[k] * chirp[k];
        }

        b[0] = Complex.Conjugate(chirp[0]);
        for (var k = 1; k < n; k++)
        {
            var conj = Complex.Conjugate(chirp[k]);
            b[k] = conj;
            // The conjugate chirp is mirrored at m - k so the circular convolution sees negative
            // offsets. Entries between n and m - n stay zero.
            b[m - k] = conj;
        }

        Radix2(a, inverse: false, ct);
        Radix2(b, inverse: false, ct);

        for (var k = 0; k < m; k++)
        {
            a[k] *= b[k];
        }

        Radix2(a, inverse: true, ct);

        for (var k = 0; k < m; k++)
        {
            // Radix2 leaves the inverse unscaled, so this 1/m is the convolution's own
            // normalization. It is separate from the 1/n applied by Inverse.
            a[k] /= m;
        }

        var output = new Complex[n];
        for (var k = 0; k < n; k++)
        {
            output[k] = a[k] * chirp[k];
        }

        return output;
    }
}
