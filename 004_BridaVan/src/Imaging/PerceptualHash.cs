using System;
using System.Linq;
using System.Text;
using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Perceptual hashing for image similarity comparison: average hash (aHash) and
/// DCT-II-based hash (pHash). Neither hash is cryptographic.
/// </summary>
public static class PerceptualHash
{
    /// <summary>
    /// Fixed-point precision of the resampling filter coefficients.
    /// </summary>
    private const int PrecisionBits = 22;

    /// <summary>0,5 expressed in Q22 for rounding.</summary>
    private const int CoefficientRoundingHalf = 1 << (PrecisionBits - 1);

    /// <summary>Rounding added before truncating each coefficient.</summary>
    private const double RoundingOffset = 0.5;

    /// <summary>Smallest accepted hash size.</summary>
    private const int MinHashSize = 2;

    /// <summary>Bits encoded in each hexadecimal digit of a hash.</summary>
    private const int BitsPerHexDigit = 4;

    /// <summary>Value of the hex digit 'a'.</summary>
    private const int FirstHexLetterValue = 10;

    /// <summary>Number of middle values averaged for an even-length median.</summary>
    private const double MiddlePairSize = 2d;

    /// <summary>Scale factor of the unnormalized DCT-II.</summary>
    private const double UnnormalizedDctScale = 2d;

    /// <summary>Red weight of the integer grayscale conversion.</summary>
    private const int LumaRedWeight = 19595;

    /// <summary>Green weight of the integer grayscale conversion.</summary>
    private const int LumaGreenWeight = 38470;

    /// <summary>Blue weight of the integer grayscale conversion.</summary>
    private const int LumaBlueWeight = 7471;

    /// <summary>Rounding added before shifting the grayscale sum.</summary>
    private const int LumaRoundingHalf = 32768;

    /// <summary>Fixed-point precision of the grayscale weights.</summary>
    private const int LumaPrecisionBits = 16;

    /// <summary>Support of the Lanczos filter.</summary>
    private const double LanczosSupport = 3d;

    /// <summary>
    /// Returns a perceptual hash of <paramref name="image"/> using the average
    /// (aHash) algorithm: grayscale, resize to <c>hashSize</c>×<c>hashSize</c>,
    /// and threshold each pixel against the mean.
    /// </summary>
    /// <param name="image">Image to hash.</param>
    /// <param name="hashSize">Side of the resized grid; the hash has
    /// <c>hashSize * hashSize</c> bits.</param>
    public static string ComputeAhash(ImageData image, int hashSize = 8)
    {
        // Below 2 the grid has a single cell, and the mean or median comparison carries no
        // information.
        if (hashSize < MinHashSize)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(hashSize), "Hash size must be greater than or equal to 2");
        }

        var pixels = ResizeGrayscale(image, hashSize, hashSize);
        var average = pixels.Average(p => (double)p);
        // Strict comparison: a pixel equal to the mean is a 0 bit, so a uniform image hashes to
        // all zeros. The default 8 gives 64 bits, which is 16 hex digits.
        return BitsToHex(pixels.Select(p => p > average), pixels.Length);
    }

    /// <summary>
    /// Returns a perceptual hash of <paramref name="image"/> using the
    /// DCT-II-based (pHash) algorithm: grayscale, resize to
    /// <c>hashSize * highFreqFactor</c>, apply a 2D DCT-II, keep the top-left
    /// <c>hashSize</c>×<c>hashSize</c> low frequencies, and threshold each
    /// coefficient against their median.
    /// </summary>
    /// <param name="image">Image to hash.</param>
    /// <param name="hashSize">Side of the kept low-frequency block; the hash has
    /// <c>hashSize * hashSize</c> bits.</param>
    /// <param name="highFreqFactor">Intermediate size multiplier. Hashing a larger
    /// intermediate grid avoids discarding too much low-frequency image content.</param>
    public static string ComputePhash(ImageData image, int hashSize = 8, int highFreqFactor = 4)
    {
        if (hashSize < MinHashSize)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(hashSize), "Hash size must be greater than or equal to 2");
        }

        // The defaults give 8 * 4 = 32, a power of two, so the DCT uses the radix-2 FFT path.
        var size = hashSize * highFreqFactor;
        var pixels = ResizeGrayscale(image, size, size);

        // 2D DCT-II along rows then columns
        var matrix = new double[size, size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                matrix[y, x] = pixels[y * size + x];
            }
        }

        // The inner call transforms each column and the outer call each row. The 2D DCT is
        // separable, so this order does not change the result beyond rounding.
        var dct = DctAlongAxis(DctAlongAxis(matrix, size, axis: 0), size, axis: 1);

        // Keep the top-left hashSize × hashSize low frequencies
        var values = new double[hashSize * hashSize];
        for (var y = 0; y < hashSize; y++)
        {
            for (var x = 0; x < hashSize; x++)
            {
                // dct[0, 0] is the overall-brightness (DC) term. It is kept among the values
                // compared against the median.
                values[y * hashSize + x] = dct[y, x];
            }
        }

        var median = Median(values);
        // About half the coefficients lie above the median, so roughly half the bits are set
        // whatever the overall contrast.
        return BitsToHex(values.Select(v => v > median), values.Length);
    }

    /// <summary>
    /// The Hamming distance between two equal-length hex hashes: the number of
    /// differing bits.
    /// </summary>
    /// <param name="hash1">First hex hash.</param>
    /// <param name="hash2">Second hex hash, same length as <paramref name="hash1"/>.</param>
    public static int HammingDistance(string hash1, string hash2)
    {
        if (hash1.Length != hash2.Length)
        {
            throw new System.ArgumentException(
                $"Hashes must have same length. Got {hash1.Length} and {hash2.Length}");
        }

        var distance = 0;
        for (var i = 0; i < hash1.Length; i++)
        {
            // Both hashes carry the same leading padding zeros, so padding never adds to the
            // distance. For example, 'f' against '0' adds 4.
            distance += int.PopCount(HexNibble(hash1[i]) ^ HexNibble(hash2[i]));
        }

        return distance;
    }

    /// <summary>
    /// Upper and lower case are both accepted. BitsToHex itself only emits lowercase.
    /// </summary>
    private static int HexNibble(char c) =>
        c is >= '0' and <= '9'
            ? c - '0'
            : c is >= 'a' and <= 'f'
                ? c - 'a' + FirstHexLetterValue
                : c is >= 'A' and <= 'F'
                    ? c - 'A' + FirstHexLetterValue
                    : throw new System.ArgumentException($"Invalid hex character '{c}' in hash.");

    /// <summary>Packs bits (most significant first) into lowercase hex.</summary>
    private static string BitsToHex(System.Collections.Generic.IEnumerable<bool> bits, int bitCount)
    {
        // Rounds up to whole hex digits. For example, 9 bits need 3 digits.
        var hexLength = (bitCount + BitsPerHexDigit - 1) / BitsPerHexDigit;
        var sb = new StringBuilder(hexLength);
        var accumulator = 0;
        var filled = 0;
        var padding = hexLength * BitsPerHexDigit - bitCount; // left-pad to whole nibbles
        // Zero bits are prepended, not appended, so the leftover high bits land in the first
        // digit. For example, 9 bits get 3 padding zeros.
        foreach (var bit in Enumerable.Repeat(false, padding).Concat(bits))
        {
            accumulator = (accumulator << 1) | (bit ? 1 : 0);
            if (++filled == BitsPerHexDigit)
            {
                // The accumulator holds exactly 4 bits here, so the index is always 0 to 15.
                sb.Append("0123456789abcdef"[accumulator]);
                accumulator = 0;
                filled = 0;
            }
        }

        return sb.ToString();
    }

    /// <summary>Median, averaging the two middle values for even lengths.</summary>
    private static double Median(double[] values)
    {
        // Sorts a clone so the caller's coefficient order, which maps to bit positions, is
        // untouched.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        // For 64 values, middle is 32 and the median is the average of sorted[31] and sorted[32].
        // Callers always pass at least 4 values, so the array is never empty.
        var middle = sorted.Length / 2;
        return sorted.Length % 2 == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) / MiddlePairSize;
    }

    /// <summary>DCT-II along one axis (0 = along rows, 1 = along columns).</summary>
    private static double[,] DctAlongAxis(double[,] values, int size, int axis)
    {
        var result = new double[size, size];
        var line = new double[size];
        for (var index = 0; index < size; index++)
        {
            for (var offset = 0; offset < size; offset++)
            {
                // Axis 0 gathers values[offset, index], a column. Axis 1 gathers a row.
                line[offset] = axis == 0 ? values[offset, index] : values[index, offset];
            }

            var transformed = DctType2(line);
            for (var offset = 0; offset < size; offset++)
            {
                if (axis == 0)
                {
                    result[offset, index] = transformed[offset];
                }
                else
                {
                    result[index, offset] = transformed[offset];
                }
            }
        }

        return result;
    }

    /// <summary>Unnormalized DCT-II computed via an FFT of the reordered samples.</summary>
    private static double[] DctType2(double[] input)
    {
        var n = input.Length;
        var real = new double[n];
        var imaginary = new double[n];

        // Reorder even then odd samples.
        {
            // Even-indexed samples fill the front in order, and odd-indexed ones fill the back
            // reversed. For n = 4 that gives x0, x2, x3, x1. This reordering lets an n-point FFT
            // produce the DCT-II.
            var count = (n + 1) / 2;
            for (var index = 0; index < count; index++)
            {
                var source = 2 * index;
                real[index] = input[source];
            }
        }
        {
            var count = n / 2;
            for (var index = 0; index < count; index++)
            {
                var source = 2 * index + 1;
                real[n - 1 - index] = input[source];
            }
        }

        // The real input starts with a zero imaginary part. The FFT overwrites both arrays in
        // place.
        Fft(real, imaginary);

        // Apply the unnormalized DCT-II twiddle factors.
        var result = new double[n];
        for (var k = 0; k < n; k++)
        {
            // Rotating each FFT bin by e^(-iπk/2n) and taking twice the real part gives y[k] = 2 *
            // Σ x[j] cos(πk(2j+1)/2n) without any normalisation.
            var angle = -Math.PI * k / (2.0 * n);
            result[k] = UnnormalizedDctScale * (real[k] * Math.Cos(angle) - imaginary[k] * Math.Sin(angle));
        }

        return result;
    }

    private static void Fft(double[] real, double[] imaginary)
    {
        var size = real.Length;
        // The radix-2 path needs a power-of-two length. Any other length falls back to the O(n²)
        // DFT.
        if ((size & (size - 1)) != 0)
        {
            NaiveDft(real, imaginary);
            return;
        }

        // Bit-reversal permutation.
        var reversed = 0;
        // Incrementing a bit-reversed counter: with size 8, position 1 pairs with 4 and 3 with 6.
        for (var position = 1; position < size; position++)
        {
            var bit = size >> 1;
            for (; (reversed & bit) != 0; bit >>= 1)
            {
                reversed ^= bit;
            }

            reversed |= bit;
            // Swapping only when position < reversed exchanges each pair once instead of twice.
            if (position < reversed)
            {
                (real[position], real[reversed]) = (real[reversed], real[position]);
                (imaginary[position], imaginary[reversed]) = (imaginary[reversed], imaginary[position]);
            }
        }

        // Butterfly per doubling length.
        for (var length = 2; length <= size; length <<= 1)
        {
            // The negative exponent makes this the forward transform, matching NaiveDft's sign.
            var angle = -2.0 * Math.PI / length;
            var half = length / 2;
            for (var start = 0; start < size; start += length)
            {
                for (var position = 0; position < half; position++)
                {
                    var cosine = Math.Cos(angle * position);
                    var sine = Math.Sin(angle * position);
                    var low = start + position;
                    var high = start + position + half;
                    var lowReal = real[low];
                    var lowImaginary = imaginary[low];
                    // Complex product of the upper element with the twiddle e^(i·angle·position).
                    var highReal = real[high] * cosine - imaginary[high] * sine;
                    var highImaginary = real[high] * sine + imaginary[high] * cosine;
                    real[low] = lowReal + highReal;
                    imaginary[low] = lowImaginary + highImaginary;
                    real[high] = lowReal - highReal;
                    imaginary[high] = lowImaginary - highImaginary;
                }
            }
        }
    }

    private static void NaiveDft(double[] real, double[] imaginary)
    {
        var size = real.Length;
        var resultReal = new double[size];
        var resultImaginary = new double[size];
        // Results go to separate arrays because every output reads every original input.
        for (var target = 0; target < size; target++)
        {
            for (var source = 0; source < size; source++)
            {
                var angle = -2.0 * Math.PI * target * source / size;
                var cosine = Math.Cos(angle);
                var sine = Math.Sin(angle);
                resultReal[target] += real[source] * cosine - imaginary[source] * sine;
                resultImaginary[target] += real[source] * sine + imaginary[source] * cosine;
            }
        }

        // Copied back last so both arrays are replaced in place, as the radix-2 path does.
        Array.Copy(resultReal, real, size);
        Array.Copy(resultImaginary, imaginary, size);
    }

    /// <summary>Converts an image to 8-bit grayscale and resamples to the target size.</summary>
    private static byte[] ResizeGrayscale(ImageData image, int outWidth, int outHeight)
    {
        using var bitmap = SKBitmap.Decode(image.PngBytes)
            ?? throw new System.ArgumentException("The image could not be decoded.", nameof(image));
        var width = bitmap.Width;
        var height = bitmap.Height;

        // Convert to grayscale with the ITU-R 601-2 integer weights
        // (weights sum to 2^16, so an 8-bit value stays in range).
        var gray = new byte[width * height];
        var pixels = bitmap.Pixels;
        for (var i = 0; i < pixels.Length; i++)
        {
            var color = pixels[i];
            // The three weights sum to 65536. White (255, 255, 255) gives (255 * 65536 + 32768) >>
            // 16 = 255, so no value exceeds a byte. Alpha is ignored.
            gray[i] = (byte)((
                (color.Red * LumaRedWeight) + (color.Green * LumaGreenWeight) + (color.Blue * LumaBlueWeight) + LumaRoundingHalf) >> LumaPrecisionBits);
        }

        // Separable Lanczos resample, horizontal pass then vertical pass.
        var horizontal = ResamplePass(gray, width, height, outWidth, vertical: false);
        // The horizontal pass leaves an outWidth x height grid, which the vertical pass reduces to
        // outWidth x outHeight.
        return ResamplePass(horizontal, outWidth, height, outHeight, vertical: true);
    }

    private static byte[] ResamplePass(byte[] source, int width, int height, int outSize, bool vertical)
    {
        var (coefficients, bounds) = PrecomputeCoefficients(vertical ? height : width, outSize);
        var outWidth = vertical ? width : outSize;
        var outHeight = vertical ? outSize : height;
        var result = new byte[outWidth * outHeight];
        for (var output = 0; output < outSize; output++)
        {
            var (first, count) = bounds[output];
            var values = coefficients[output];
            if (vertical)
            {
                for (var x = 0; x < width; x++)
                {
                    // Row-major layout: along a column, consecutive samples are width bytes apart.
                    result[output * width + x] = WeightedSample(source, first * width + x, width, values, count);
                }
            }
            else
            {
                for (var y = 0; y < height; y++)
                {
                    // Along a row, consecutive samples are adjacent, so the stride is 1.
                    result[y * outSize + output] = WeightedSample(source, y * width + first, 1, values, count);
                }
            }
        }

        return result;
    }

    private static byte WeightedSample(byte[] source, int first, int stride, int[] coefficients, int count)
    {
        // Starting at half of 2^22 rounds to nearest on the shift. The sum needs long, because
        // count terms of up to 255 * 2^22 exceed the int range.
        long value = CoefficientRoundingHalf;
        for (var i = 0; i < count; i++)
        {
            value += (long)source[first + (i * stride)] * coefficients[i];
        }

        // Negative Lanczos lobes can push the result below 0 or above 255, hence the clamp.
        return Clip8(value >> PrecisionBits);
    }

    /// <summary>
    /// Computes normalized Lanczos filters for every output coordinate. The filter is
    /// 3 * (inSize / outSize) wide when downsampling so the window covers all related
    /// input pixels; the result is a list of per-output coefficient arrays + bounds.
    /// </summary>
    private static (int[][] Coefficients, (int First, int Count)[] Bounds)
        PrecomputeCoefficients(int inSize, int outSize)
    {
        var scale = inSize / (double)outSize;
        // Upsampling uses plain Lanczos-3. Downsampling stretches the kernel by the ratio so every
        // input pixel contributes.
        var filterScale = Math.Max(scale, 1.0);
        var support = LanczosSupport * filterScale;
        var coefficients = new int[outSize][];
        var bounds = new (int First, int Count)[outSize];
        for (var output = 0; output < outSize; output++)
        {
            // Output pixel centre in input coordinates. For example, 1000 → 32 gives scale 31.25,
            // support 93.75, and output 0 centred at 15.625, which reads inputs 0 to 109.
            var center = (output + 0.5) * scale;
            var first = (int)Math.Max(0, Math.Floor(center - support));
            var count = (int)Math.Min(inSize, Math.Ceiling(center + support)) - first;
            var values = new double[count];
            var total = 0.0;
            for (var i = 0; i < count; i++)
            {
                // The + 0.5 measures from the centre of input pixel first + i.
                var distance = (first + i - center + 0.5) / filterScale;
                var weight = LanczosFilter(distance);
                values[i] = weight;
                total += weight;
            }

            var normalized = new int[count];
            for (var i = 0; i < count; i++)
            {
                // Dividing by the total makes the weights sum to 1, so a flat region stays flat. A
                // zero total leaves the raw weights as they are.
                var weight = total != 0 ? values[i] / total : values[i];
                var scaled = weight * (1 << PrecisionBits);
                // Rounds half away from zero. The rounded coefficients may sum to slightly more or
                // less than 2^22.
                normalized[i] = (int)(scaled >= 0 ? scaled + RoundingOffset : scaled - RoundingOffset);
            }

            coefficients[output] = normalized;
            bounds[output] = (first, count);
        }

        return (coefficients, bounds);
    }

    /// <summary>Lanczos filter: sinc(x) · sinc(x / 3) for -3 &lt;= x &lt; 3, else 0.</summary>
    private static double LanczosFilter(double x)
    {
        // The window is half-open: exactly -3 counts, exactly 3 gives 0.
        return x is >= -LanczosSupport and < LanczosSupport
            ? SincFilter(x) * SincFilter(x / LanczosSupport)
            : 0.0;
    }

    /// <summary>
    /// x is reassigned to πx, so this is sin(πx) / (πx), with 1 at 0.
    /// </summary>
    private static double SincFilter(double x) => x == 0 ? 1 : Math.Sin(x *= Math.PI) / x;

    /// <summary>Clamps an integer to a byte.</summary>
    private static byte Clip8(long value) => (byte)Math.Clamp(value, 0, 255);
}
