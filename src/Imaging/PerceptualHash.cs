using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Perceptual image hashing (average hash and DCT-based phash).
/// </summary>
/// <remarks>
/// Images are converted to grayscale and resized with a two-pass separable Lanczos
/// (radius 3) resample using fixed-point coefficients.
///
/// Hash strings are compared by Hamming distance over their bits, so the hex string just
/// needs to be a faithful encoding of the bits; they are packed MSB-first, row-major,
/// into nibbles.
/// </remarks>
public static class PerceptualHash
{
    /// <summary>
    /// Calculates the average hash (aHash) of an image.
    /// </summary>
    /// <param name="image">The image to hash.</param>
    /// <param name="hashSize">Size of the hash. Default is 8, producing 64-bit hash.</param>
    /// <returns>Hexadecimal hash string.</returns>
    public static string ComputeAhash(ImageData image, int hashSize = 8)
    {
        // The hash has hashSize * hashSize bits, e.g. 8 gives 64 bits and 16 hex characters.
        if (hashSize < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(hashSize), "Hash size must be greater than or equal to 2");
        }

        var pixels = ResizeGrayscale(image, hashSize, hashSize);
        // Bits are set only for pixels strictly above the mean, so a uniform image hashes to all
        // zeros.
        var average = pixels.Average(p => (double)p);
        return BitsToHex(pixels.Select(p => p > average), pixels.Length);
    }

    /// <summary>
    /// Calculates the perceptual hash (pHash) of an image via 2D DCT.
    /// </summary>
    /// <param name="image">The image to hash.</param>
    /// <param name="hashSize">Size of the hash. Default is 8, producing 64-bit hash.</param>
    /// <param name="highFreqFactor">Factor for high-frequency components. Default is 4.</param>
    /// <returns>Hexadecimal hash string.</returns>
    public static string ComputePhash(ImageData image, int hashSize = 8, int highFreqFactor = 4)
    {
        if (hashSize < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(hashSize), "Hash size must be greater than or equal to 2");
        }

        // Example: hashSize 8 and factor 4 resize to 32x32; only the 8x8 lowest-frequency corner
        // of the DCT is kept.
        var imgSize = hashSize * highFreqFactor;
        var pixels = ResizeGrayscale(image, imgSize, imgSize);
        var pixelMatrix = new double[imgSize, imgSize];
        for (var i = 0; i < imgSize; i++)
        {
            for (var j = 0; j < imgSize; j++)
            {
                pixelMatrix[i, j] = pixels[i * imgSize + j];
            }
        }

        // The 2D DCT is separable and linear, so columns first then rows gives the same result as
        // the reverse order up to rounding.
        var dct = DctAlongAxis(DctAlongAxis(pixelMatrix, imgSize, axis: 0), imgSize, axis: 1);

        var topLeft = new double[hashSize * hashSize];
        for (var i = 0; i < hashSize; i++)
        {
            for (var j = 0; j < hashSize; j++)
            {
                topLeft[i * hashSize + j] = dct[i, j];
            }
        }

        // The median puts about half the bits above it; the DC term dct[0,0] is included in the
        // block.
        var median = Median(topLeft);
        return BitsToHex(topLeft.Select(v => v > median), topLeft.Length);
    }

    /// <summary>
    /// Calculates Hamming distance between 2 hashes (counts the number of bits at which
    /// the hashes differ).
    /// </summary>
    public static int HammingDistance(string hash1, string hash2)
    {
        // Hashes of different hashSize differ in length and cannot be compared.
        if (hash1.Length != hash2.Length)
        {
            throw new ArgumentException($"Hashes must have same length. Got {hash1.Length} and {hash2.Length}");
        }

        var distance = 0;
        for (var i = 0; i < hash1.Length; i++)
        {
            // Each character is decoded independently, so case does not matter; 'f' against '0'
            // adds 4.
            distance += System.Numerics.BitOperations.PopCount((uint)(HexNibble(hash1[i]) ^ HexNibble(hash2[i])));
        }

        return distance;
    }

    private static int HexNibble(char c)
    {
        return c switch
        {
            >= '0' and <= '9' => c - '0',
            >= 'a' and <= 'f' => c - 'a' + 10,
            >= 'A' and <= 'F' => c - 'A' + 10,
            _ => throw new ArgumentException($"Invalid hex character '{c}' in hash.")
        };
    }

    /// <summary>
    /// Packs bits MSB-first (row-major, as enumerated), left-padded with zeros so the bit
    /// count is a multiple of 4, then hex-encodes.
    /// </summary>
    private static string BitsToHex(IEnumerable<bool> bits, int bitCount)
    {
        // Example: 9 bits give 3 hex characters with 3 zero padding bits.
        var hexLength = (bitCount + 3) / 4;
        var sb = new System.Text.StringBuilder(hexLength);

        var buffer = 0;
        var filled = 0;
        var padding = hexLength * 4 - bitCount;

        // Padding goes first, so it occupies the high bits of the first nibble and the last nibble
        // is always full.
        foreach (var bit in Enumerable.Repeat(false, padding).Concat(bits))
        {
            buffer = (buffer << 1) | (bit ? 1 : 0);
            filled++;
            if (filled == 4)
            {
                // Output is always lowercase hex.
                sb.Append("0123456789abcdef"[buffer]);
                buffer = 0;
                filled = 0;
            }
        }

        return sb.ToString();
    }

    private static double Median(double[] values)
    {
        // Sorting a clone keeps topLeft in bit order for the caller.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        var mid = sorted.Length / 2;
        return sorted.Length % 2 == 0 ? (sorted[mid - 1] + sorted[mid]) / 2 : sorted[mid];
    }

    /// <summary>
    /// 1D DCT-II (unnormalized), applied along one axis of a 2D grid. Uses Makhoul's
    /// reordering with an N-point FFT, which falls back to a direct DFT for
    /// non-power-of-two sizes.
    /// </summary>
    private static double[,] DctAlongAxis(double[,] values, int size, int axis)
    {
        var result = new double[size, size];
        var lane = new double[size];

        for (var i = 0; i < size; i++)
        {
            // axis == 0 means DCT along the row index (vertical), for each column i.
            for (var k = 0; k < size; k++)
            {
                // Copying each line into one reused buffer lets the same 1D transform serve both
                // axes.
                lane[k] = axis == 0 ? values[k, i] : values[i, k];
            }

            var dct = DctType2(lane);

            for (var k = 0; k < size; k++)
            {
                if (axis == 0)
                {
                    result[k, i] = dct[k];
                }
                else
                {
                    result[i, k] = dct[k];
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Unnormalized 1D DCT-II: X[k] = 2 * Σ_{n=0}^{N-1} x[n] * cos(πk(2n+1)/(2N)).
    /// </summary>
    private static double[] DctType2(double[] input)
    {
        var n = input.Length;
        var v = new double[n];
        var imaginary = new double[n];

        // Reorder: v = [x0, x2, x4, ..., x5, x3, x1]
        for (var i = 0; i < (n + 1) / 2; i++)
        {
            v[i] = input[2 * i];
        }

        // Odd-indexed samples are written in reverse from the end, which turns the DCT into a
        // single N-point DFT.
        for (var i = 0; i < n / 2; i++)
        {
            v[n - 1 - i] = input[2 * i + 1];
        }

        Fft(v, imaginary);
        var result = new double[n];

        for (var k = 0; k < n; k++)
        {
            // Rotating each DFT term by e^{-iπk/(2N)} and taking twice the real part gives the
            // DCT-II coefficient.
            var angle = -Math.PI * k / (2d * n);
            result[k] = 2d * (v[k] * Math.Cos(angle) - imaginary[k] * Math.Sin(angle));
        }

        return result;
    }

    /// <summary>
    /// In-place iterative radix-2 Cooley-Tukey FFT (forward, e^{-2πi/n} convention). Falls
    /// back to a direct DFT for non-power-of-two lengths.
    /// </summary>
    private static void Fft(double[] real, double[] imaginary)
    {
        var n = real.Length;

        // Power-of-two lengths take the radix-2 path; e.g. hashSize 7 with factor 4 gives 28 and
        // falls back to the O(n²) DFT.
        if ((n & (n - 1)) != 0)
        {
            NaiveDft(real, imaginary);
            return;
        }

        // Bit-reversal permutation so the butterflies below can run in place.
        var j = 0;
        for (var i = 1; i < n; i++)
        {
            var bit = n >> 1;
            while ((j & bit) != 0)
            {
                j ^= bit;
                bit >>= 1;
            }

            j ^= bit;

            if (i < j)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
            }
        }

        // Each stage merges pairs of half-length transforms, doubling len from 2 up to n.
        for (var len = 2; len <= n; len <<= 1)
        {
            var angle = -2 * Math.PI / len;
            for (var start = 0; start < n; start += len)
            {
                for (var k = 0; k < len / 2; k++)
                {
                    var wCos = Math.Cos(angle * k);
                    var wSin = Math.Sin(angle * k);
                    var evenIndex = start + k;
                    var oddIndex = start + k + len / 2;

                    // Complex product of the odd element with the twiddle factor e^{-2πik/len}.
                    var oddReal = real[oddIndex] * wCos - imaginary[oddIndex] * wSin;
                    var oddImaginary = real[oddIndex] * wSin + imaginary[oddIndex] * wCos;
                    var evenReal = real[evenIndex];
                    var evenImaginary = imaginary[evenIndex];

                    real[evenIndex] = evenReal + oddReal;
                    imaginary[evenIndex] = evenImaginary + oddImaginary;
                    real[oddIndex] = evenReal - oddReal;
                    imaginary[oddIndex] = evenImaginary - oddImaginary;
                }
            }
        }
    }

    private static void NaiveDft(double[] real, double[] imaginary)
    {
        var n = real.Length;
        var tempReal = new double[n];
        var tempImaginary = new double[n];

        for (var k = 0; k < n; k++)
        {
            for (var t = 0; t < n; t++)
            {
                var angle = -2 * Math.PI * k * t / n;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                tempReal[k] += real[t] * cos - imaginary[t] * sin;
                tempImaginary[k] += real[t] * sin + imaginary[t] * cos;
            }
        }

        // Temporaries are needed because every output reads all inputs; writing in place would
        // corrupt later terms.
        Array.Copy(tempReal, real, n);
        Array.Copy(tempImaginary, imaginary, n);
    }

    // Grayscale Lanczos resize: two separable passes (horizontal, then vertical), each with
    // its own coefficient tables, using fixed-point accumulation and clipping to 0-255.

    /// <summary>
    /// Bits of fixed-point precision for the coefficient/accumulation arithmetic.
    /// </summary>
    private const int PrecisionBits = 22;

    /// <summary>
    /// Computes per-output-pixel integer coefficients (fixed point with
    /// <see cref="PrecisionBits"/> bits) plus the (start, length) window of source pixels
    /// they apply to, for one axis. inSize is the input length along the axis, outSize the
    /// target length.
    /// </summary>
    private static (int[][] Coefficients, (int Start, int Length)[] Bounds) PrecomputeCoefficients(int inSize, int outSize)
    {
        var scale = (double)inSize / outSize;
        // Downscaling widens the kernel by the scale factor so every source pixel contributes;
        // upscaling keeps the plain radius-3 kernel.
        var filterscale = Math.Max(scale, 1.0);
        // Lanczos radius 3, widened by the scale factor when downscaling.
        var support = 3d * filterscale;
        var coefficients = new int[outSize][];
        var bounds = new (int Start, int Length)[outSize];

        for (var xx = 0; xx < outSize; xx++)
        {
            // Output pixel centers map to input coordinates with the +0.5 center convention.
            var center = (xx + 0.5) * scale;
            var start = (int)Math.Max(0, Math.Floor(center - support));
            // The window is clamped to the input, so edge windows are shorter and their weights
            // renormalize over fewer taps.
            var end = (int)Math.Min(inSize, Math.Ceiling(center + support));
            var windowLength = end - start;

            var weights = new double[windowLength];
            var total = 0.0;
            for (var i = 0; i < windowLength; i++)
            {
                // Distance from the source pixel center to the output center, measured in filter
                // units.
                var w = LanczosFilter((start + i - center + 0.5) / filterscale);
                weights[i] = w;
                total += w;
            }

            // Normalize, scale to fixed point and round half away from zero.
            var normalized = new int[windowLength];
            for (var i = 0; i < windowLength; i++)
            {
                // A zero total is left unnormalized to avoid dividing by zero.
                var normalizedWeight = total != 0 ? weights[i] / total : weights[i];
                var scaledFixed = normalizedWeight * (1 << PrecisionBits);
                // 1 << 22 = 4194304 stands for a weight of 1.0.
                normalized[i] = (int)(scaledFixed >= 0 ? scaledFixed + 0.5 : scaledFixed - 0.5);
            }

            coefficients[xx] = normalized;
            bounds[xx] = (start, windowLength);
        }

        return (coefficients, bounds);
    }

    /// <summary>
    /// Normalized sinc: sin(πx) / (πx), with sinc(0) = 1.
    /// </summary>
    private static double SincFilter(double x)
    {
        if (x == 0d)
        {
            return 1d;
        }

        x *= Math.PI;
        return Math.Sin(x) / x;
    }

    private static double LanczosFilter(double x)
    {
        const double size = 3; // Lanczos3 uses radius 3

        // The support is half-open, [-3, 3).
        if (x is >= -size and < size)
        {
            // Lanczos uses separable 2D filter applied per axis
            return SincFilter(x) * SincFilter(x / size);
        }

        return 0d;
    }

    /// <summary>
    /// Lanczos has negative lobes, so sums can fall below 0 or exceed 255.
    /// </summary>
    private static byte Clip8(long value) => (byte)Math.Clamp(value, (long)0, (long)255);

    /// <summary>
    /// Decodes the image, converts it to 8-bit grayscale and resizes it to
    /// (outWidth, outHeight) with the two-pass Lanczos resample. The result is row-major.
    /// </summary>
    private static byte[] ResizeGrayscale(ImageData image, int outWidth, int outHeight)
    {
        using var bitmap = SKBitmap.Decode(image.PngBytes)
            ?? throw new ArgumentException("The image could not be decoded.", nameof(image));
        var srcWidth = bitmap.Width;
        var srcHeight = bitmap.Height;

        // Grayscale conversion (Pillow's L-mode conversion weights).
        var grayscale = new byte[srcWidth * srcHeight];
        foreach (var (pixel, index) in bitmap.Pixels.Select((p, i) => (p, i)))
        {
            // The weights sum to 65536, so white maps to 255; adding 32768 rounds to nearest.
            // Alpha is ignored.
            grayscale[index] = (byte)((pixel.Red * 19595 + pixel.Green * 38470 + pixel.Blue * 7471 + 32768) >> 16);
        }

        // Two separable passes: horizontal (to outWidth, same height) then vertical
        // (to outHeight, which is already outWidth wide at that point).
        var intermediate = ResamplePass(grayscale, srcWidth, srcHeight, outSize: outWidth, vertical: false);
        // Intermediate is outWidth wide and srcHeight tall.
        return ResamplePass(intermediate, outWidth, srcHeight, outSize: outHeight, vertical: true);
    }

    /// <summary>
    /// One separable pass of the two-pass resample. vertical==false -> horizontal pass:
    /// inputs along the source width are resampled to outSize; the vertical pass: inputs
    /// along the source height are resampled to outSize.
    /// </summary>
    private static byte[] ResamplePass(byte[] source, int width, int height, int outSize, bool vertical)
    {
        var inSize = vertical ? height : width;
        var (coefficients, bounds) = PrecomputeCoefficients(inSize, outSize);
        var outWidth = vertical ? width : outSize;
        var outHeight = vertical ? outSize : height;
        var outputPixels = new byte[outWidth * outHeight];

        // Starting at half a unit makes the later shift round to nearest instead of truncating.
        const int initialPrecision = 1 << (PrecisionBits - 1);

        for (var xx = 0; xx < outSize; xx++)
        {
            var (boundsStart, boundsLength) = bounds[xx];
            var weights = coefficients[xx];

            if (vertical)
            {
                for (var row = 0; row < width; row++)
                {
                    // Long accumulation: 255 * 2^22 is already near int.MaxValue, and positive
                    // lobes can push partial sums past it.
                    var result = (long)initialPrecision;
                    for (var k = 0; k < boundsLength; k++)
                    {
                        // Here row steps through columns; taps move down the column with stride
                        // width.
                        result += (long)source[((boundsStart + k) * width) + row] * weights[k];
                    }

                    outputPixels[xx * width + row] = Clip8(result >> PrecisionBits);
                }
            }
            else
            {
                for (var row = 0; row < height; row++)
                {
                    var result = (long)initialPrecision;
                    for (var k = 0; k < boundsLength; k++)
                    {
                        result += (long)source[(row * width) + boundsStart + k] * weights[k];
                    }

                    // Horizontal output rows have stride outSize, not the source width.
                    outputPixels[(row * outSize) + xx] = Clip8(result >> PrecisionBits);
                }
            }
        }

        return outputPixels;
    }
}
