/*
 * Loads green-screen dog images from embedded PNG resources, makes their green background
 * transparent and caches the results. The walk frames and the look pose are each decoded once, on
 * first access, through Lazy caches. Every pixel goes through RemoveGreen. The six walk frames are
 * then centred on one shared canvas so that they all have the same pixel size. Every bitmap is
 * frozen, which makes it read-only and usable from any thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuellenHelfer;

internal readonly record struct ChromaKeyPixel(byte Blue, byte Green, byte Red, byte Alpha);

internal static class DogChromaKey
{
    private const string LookResourceName = "QuellenHelfer.Assets.EasterEgg.DogLookKey.png";

    /// <summary>
    /// The "00" format pads the index to two digits, which yields the six names DogWalk01Key
    /// through DogWalk06Key.
    /// </summary>
    private static readonly string[] WalkResourceNames = Enumerable.Range(1, DogAnimationTimeline.WalkFrameCount)
        .Select(static index => $"QuellenHelfer.Assets.EasterEgg.DogWalk{index:00}Key.png")
        .ToArray();

    /// <summary>
    /// With the default Lazy mode the factory runs at most once. If it throws, later reads rethrow
    /// that same exception instead of retrying.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BitmapSource>> WalkFramesCache = new(LoadWalkFrames);
    private static readonly Lazy<BitmapSource> LookCache = new(() => LoadAndRemoveGreen(LookResourceName));

    public static IReadOnlyList<BitmapSource> WalkFrames => WalkFramesCache.Value;

    /// <summary>
    /// This is the first walk frame after normalization, so it already has the shared canvas size.
    /// </summary>
    public static BitmapSource Walk => WalkFrames[0];

    public static BitmapSource Look => LookCache.Value;

    /// <summary>
    /// Example: B=20, G=200, R=30, A=255 gives an excess of 170 and a strength of 1, so alpha
    /// becomes 0 and green becomes 25. A grey pixel (100,100,100) has no excess and is returned
    /// unchanged.
    /// </summary>
    internal static ChromaKeyPixel RemoveGreen(byte blue, byte green, byte red, byte alpha)
    {
        var redBlueMaximum = Math.Max((int)red, blue);
        var greenExcess = (double)green - redBlueMaximum;
        // Green values at or below 18 are never keyed. This factor reaches 1 once green is 140.
        var greenIntensity = Math.Clamp((green - 18d) / 122d, 0d, 1d);
        // Green must exceed both red and blue by more than 10. This factor reaches 1 at an excess
        // of 80.
        var dominance = Math.Clamp((greenExcess - 10d) / 70d, 0d, 1d);
        // Taking the minimum means a pixel is keyed only when it is both bright green and
        // green-dominant.
        var matteStrength = Math.Min(greenIntensity, dominance);
        if (matteStrength <= 0d)
        {
            return new ChromaKeyPixel(blue, green, red, alpha);
        }

        // A strength of 0.9 or more makes the pixel fully transparent. Example: B=60, G=120, R=60
        // gives a strength of about 0.714, so alpha drops from 255 to about 55.
        var alphaFactor = matteStrength >= 0.90d ? 0d : Math.Pow(1d - matteStrength, 1.22d);
        var newAlpha = (byte)Math.Clamp((int)Math.Round(alpha * alphaFactor), 0, byte.MaxValue);
        var averageRedBlue = (red + blue) / 2d;
        // Spill suppression pulls green toward the red/blue average. It is complete once the
        // strength reaches about 0.59 (1/1.7), which removes the green fringe on half-transparent
        // edges.
        var spillStrength = Math.Clamp(matteStrength * 1.7d, 0d, 1d);
        var newGreen = (byte)Math.Clamp(
            (int)Math.Round(green + (averageRedBlue - green) * spillStrength),
            0,
            byte.MaxValue);
        return new ChromaKeyPixel(blue, newGreen, red, newAlpha);
    }

    /// <summary>
    /// The canvas is as wide as the widest frame and as tall as the tallest. Each frame is copied
    /// row by row into the centre of a zeroed, fully transparent buffer. An empty list throws, and
    /// checked arithmetic throws OverflowException for oversized images.
    /// </summary>
    internal static IReadOnlyList<BitmapSource> NormalizeToCommonCanvas(IReadOnlyList<BitmapSource> sources)
    {
        if (sources.Count == 0)
        {
            throw new ArgumentException("Mindestens ein Laufbild ist erforderlich.", nameof(sources));
        }

        var width = sources.Max(static source => source.PixelWidth);
        var height = sources.Max(static source => source.PixelHeight);
        var normalizedFrames = new BitmapSource[sources.Count];

        for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            var converted = new FormatConvertedBitmap(sources[sourceIndex], PixelFormats.Bgra32, null, 0);
            var sourceStride = checked(converted.PixelWidth * 4);
            var sourcePixels = new byte[checked(sourceStride * converted.PixelHeight)];
            converted.CopyPixels(sourcePixels, sourceStride, 0);

            var targetStride = checked(width * 4);
            var targetPixels = new byte[checked(targetStride * height)];
            // Integer division puts any odd remainder on the right or bottom. Example: a canvas
            // 300 wide and a frame 295 wide give 2 pixels on the left and 3 on the right.
            var offsetX = (width - converted.PixelWidth) / 2;
            var offsetY = (height - converted.PixelHeight) / 2;

            for (var row = 0; row < converted.PixelHeight; row++)
            {
                Buffer.BlockCopy(
                    sourcePixels,
                    row * sourceStride,
                    targetPixels,
                    (row + offsetY) * targetStride + offsetX * 4,
                    sourceStride);
            }

            var normalized = BitmapSource.Create(
                width,
                height,
                converted.DpiX,
                converted.DpiY,
                PixelFormats.Bgra32,
                null,
                targetPixels,
                targetStride);
            normalized.Freeze();
            normalizedFrames[sourceIndex] = normalized;
        }

        // Callers get a read-only view of the array.
        return Array.AsReadOnly(normalizedFrames);
    }

    private static BitmapSource LoadAndRemoveGreen(string resourceName)
    {
        // A missing resource throws InvalidOperationException with a German message.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Die eingebettete Bildressource {resourceName} wurde nicht gefunden.");
        // OnLoad decodes the whole image immediately, so the stream can be disposed when this
        // method returns.
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        // Only the first frame of the image is used.
        var converted = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
        var stride = checked(converted.PixelWidth * 4);
        var pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);

        // The loop steps 4 bytes at a time, in Bgra32 order: blue, green, red, alpha.
        for (var index = 0; index < pixels.Length; index += 4)
        {
            var processed = RemoveGreen(
                pixels[index],
                pixels[index + 1],
                pixels[index + 2],
                pixels[index + 3]);
            pixels[index] = processed.Blue;
            pixels[index + 1] = processed.Green;
            pixels[index + 2] = processed.Red;
            pixels[index + 3] = processed.Alpha;
        }

        var processedBitmap = BitmapSource.Create(
            converted.PixelWidth,
            converted.PixelHeight,
            converted.DpiX,
            converted.DpiY,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        processedBitmap.Freeze();
        return processedBitmap;
    }

    private static IReadOnlyList<BitmapSource> LoadWalkFrames()
    {
        // ToArray keys all six frames before normalization, so one missing resource makes the
        // whole walk-frame load fail.
        return NormalizeToCommonCanvas(WalkResourceNames.Select(LoadAndRemoveGreen).ToArray());
    }
}
