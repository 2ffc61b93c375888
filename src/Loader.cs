/*
 * Turns image files into normalized grayscale windows, Common.WindowSize pixels square, for face
 * detection. Positives are whole images from Images/Positives stretched to one window. Negatives
 * are half-overlapping windows cut from an image pyramid over Images/Negatives and, at coarser
 * scales only, Images/Positives. LoadWindows scans an image at angles 0, +20 and -20 and at
 * pyramid levels a fourth root of two apart, yielding each window's level, its rectangle in
 * original-image pixels and its bytes. Every window passes through ProcessBytes, which subtracts a
 * fitted lighting plane and equalizes the histogram, both ignoring the masked pixels set up in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace FaceDetection
{
    public sealed class Loader
    {
        /// <summary>
        /// A pixel is cut off when its row-plus-column step count to any corner is below
        /// CornerMask, which trims a small triangle at each corner. With CornerMask 5, (2, 2) sums
        /// to 4 and is masked, while (3, 2) sums to 5 and is not.
        /// </summary>
        private const int CornerMask = 5;
        private const int BorderMask = 1;

        private int windowSize;
        /// <summary>
        /// Marks the window pixels left out of the lighting fit and the histogram; it is indexed
        /// row-major, like the window bytes.
        /// </summary>
        private bool[] masked;

        private readonly List<byte[]> positives;
        private readonly List<byte[]> negatives;

        public Loader(bool loadNegatives = true)
        {
            windowSize = Common.WindowSize;

            masked = new bool[windowSize * windowSize];
            int index = 0;
            for (int y = 0; y < windowSize; y++)
            {
                for (int x = 0; x < windowSize; x++)
                {
                    // Only columns are tested against BorderMask, so just the left and right edges
                    // lose a strip. The four sums are the distances to the top-left, bottom-left,
                    // top-right and bottom-right corners.
                    if (x < BorderMask || x >= windowSize - BorderMask ||
                        x + y < CornerMask ||
                        x + windowSize - 1 - y < CornerMask ||
                        windowSize - 1 - x + y < CornerMask ||
                        windowSize - 1 - x + windowSize - 1 - y < CornerMask)
                    {
                        masked[index] = true;
                    }
                    index++;
                }
            }

            // The mask must be filled first, because loading runs ProcessBytes, which reads it.
            // Passing false skips the negative pass and leaves an empty list.
            positives = LoadAllPositives();
            negatives = loadNegatives ? LoadAllNegatives() : new List<byte[]>();
        }

        public List<byte[]> GetPositives()
        {
            return positives;
        }

        /// <summary>
        /// Counts the files in Images/Positives under the working directory without loading them.
        /// </summary>
        public static int PositivesCount()
        {
            return Directory.EnumerateFiles(Path.Combine("Images", "Positives")).Count();
        }

        public List<byte[]> GetNegatives()
        {
            return negatives;
        }

        private List<byte[]> LoadAllPositives()
        {
            Console.WriteLine("Loading positives...");
            return Directory.EnumerateFiles(Path.Combine("Images", "Positives")).Select(filename => LoadPositive(filename)).ToList();
        }

        private List<byte[]> LoadAllNegatives()
        {
            Console.WriteLine("Loading negatives...");

            // Negative images are used at every scale down to one window.
            var negativesFromNegatives = Directory.EnumerateFiles(Path.Combine("Images", "Negatives"))
                .SelectMany(filename => LoadNegatives(filename, includeFull: true));

            // Positive images contribute only the scales at which both sides are at least two
            // windows long.
            var negativesFromPositives = Directory.EnumerateFiles(Path.Combine("Images", "Positives"))
                .SelectMany(filename => LoadNegatives(filename, includeFull: false));

            // ToList runs the lazy sequences now, so every file is read during construction.
            return negativesFromNegatives.Concat(negativesFromPositives).ToList();
        }

        private byte[] LoadPositive(string path)
        {
            // Stretches the whole image to one window, ignoring its aspect ratio.
            using (var bitmap = Image.FromFile(path))
            using (var scaledBitmap = ScaleImage(bitmap, windowSize, windowSize))
            {
                var bytes = GetBitmapBytes(scaledBitmap);
                return ProcessBytes(bytes, windowSize, 0, 0);
            }
        }

        public IEnumerable<Tuple<int, Rectangle, byte[]>> LoadWindows(string path)
        {
            // The image stays open until enumeration ends, because the window sequences below are
            // lazy and read it as they are enumerated.
            using (var original = Image.FromFile(path))
            {
                var windows = DoLoadWindows(original, null);

                // With these bounds the body runs once, for 20, so windows come unrotated, then at
                // +20, then at -20 degrees.
                for (int angle = 20; angle <= 20; angle += 10)
                {
                    windows = windows
                        .Concat(DoLoadWindows(original, angle))
                        .Concat(DoLoadWindows(original, -angle));
                }

                foreach (var window in windows)
                {
                    yield return window;
                }
            }
        }

        /// <summary>
        /// Scans one orientation of the image over a pyramid, stepping one pixel at each level. As
        /// an iterator, it prints and does its work only as the caller enumerates.
        /// </summary>
        private IEnumerable<Tuple<int, Rectangle, byte[]>> DoLoadWindows(Image original, double? angle)
        {
            Console.Write("{0,4}° | ", angle ?? 0);

            Image rotated;
            Matrix inverse;
            double dw, dh;

            if (angle != null)
            {
                var matrix = new Matrix();
                matrix.Rotate((float)angle);

                var points = new[]
                {
                    new PointF(0, 0),
                    new PointF(0, original.Height),
                    new PointF(original.Width, 0),
                    new PointF(original.Width, original.Height)
                };
                // Rotating the four corners gives the bounding box of the rotated image, and dw
                // and dh are its size relative to the original. At 20 degrees a 100×100 image
                // spans 100·(cos 20° + sin 20°) ≈ 128 pixels each way, so the canvas is 128×128.
                matrix.TransformPoints(points);
                matrix.Dispose();

                dw = Math.Abs(points.Max(p => p.X) - points.Min(p => p.X)) / original.Width;
                dh = Math.Abs(points.Max(p => p.Y) - points.Min(p => p.Y)) / original.Height;

                rotated = new Bitmap((int)(original.Width * dw), (int)(original.Height * dh));
                using (var graphics = Graphics.FromImage(rotated))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.CompositingQuality = CompositingQuality.HighQuality;
                    graphics.SmoothingMode = SmoothingMode.HighQuality;

                    // With Append each step follows the previous one: the image centre moves to
                    // the origin, is rotated, then moves to the canvas centre, so the rotated
                    // image sits centred on the enlarged canvas.
                    graphics.TranslateTransform(-original.Width / 2, -original.Height / 2, MatrixOrder.Append);
                    graphics.RotateTransform((float)angle, MatrixOrder.Append);
                    graphics.TranslateTransform(rotated.Width / 2, rotated.Height / 2, MatrixOrder.Append);
                    using (var copy = new Bitmap(original))
                    {
                        graphics.DrawImage(copy, Point.Empty);
                    }

                    // The getter hands back a copy of the transform.
                    inverse = graphics.Transform;
                    // The inverted transform maps canvas points back to original-image points and
                    // is used to place each window.
                    inverse.Invert();
                }
            }
            else
            {
                rotated = original;
                inverse = null;
                dw = dh = 1.0;
            }

            double scale = 1;
            int level = 0;

            while (true)
            {
                // Stops once the shrunk image is smaller than a window in either direction.
                int width = (int)(rotated.Width / scale);
                int height = (int)(rotated.Height / scale);
                if (width < windowSize || height < windowSize)
                {
                    break;
                }

                using (var scaled = ScaleImage(rotated, width, height))
                {
                    // A window in the shrunk image covers windowSize × scale pixels at full size;
                    // at scale 2 a window spans twice windowSize.
                    int fullWindow = (int)(windowSize * scale);
                    int halfWindow = fullWindow / 2;
                    var bytes = GetBitmapBytes(scaled);

                    for (int y = 0; y + windowSize <= height; y++)
                    {
                        for (int x = 0; x + windowSize <= width; x++)
                        {
                            // The window centre is taken in unshrunk canvas coordinates and, for
                            // rotated scans, mapped into the original image. rect is an upright
                            // square of fullWindow around that point, not the tilted area actually
                            // sampled.
                            var point = new[] { new Point((int)(x * scale) + halfWindow,
                                                          (int)(y * scale) + halfWindow) };
                            if (inverse != null)
                            {
                                inverse.TransformPoints(point);
                            }

                            var rect = new Rectangle(point[0].X - halfWindow,
                                                     point[0].Y - halfWindow,
                                                     fullWindow, fullWindow);

                            var screen = new Rectangle(0, 0, original.Width, original.Height);
                            screen.Intersect(rect);
                            // Windows less than half inside the original image are dropped, which
                            // removes most of those lying on the empty corners of a rotated
                            // canvas.
                            if (screen.Width * screen.Height >= rect.Width * rect.Height / 2)
                            {
                                // The level tells the caller which pyramid step, and so which
                                // window size, produced the rectangle.
                                yield return Tuple.Create(level, rect, ProcessBytes(bytes, scaled.Width, x, y));
                            }
                        }
                    }
                }

                // Four levels double the scale: 1, 1.19, 1.41, 1.68, 2.
                scale *= Math.Sqrt(Math.Sqrt(2));
                level++;
                Console.Write("*");
            }
            if (angle != null)
            {
                // Only the rotated canvas and its inverse transform are owned here; the unrotated
                // case reuses the caller's image.
                rotated.Dispose();
                inverse.Dispose();
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Cuts windows at a stride of half a window, so neighbours overlap by half, over a pyramid
        /// whose scale grows by the square root of two per level. Without includeFull it stops once
        /// either side is below two windows.
        /// </summary>
        public IEnumerable<byte[]> LoadNegatives(string path, bool includeFull)
        {
            using (var original = Image.FromFile(path))
            {
                double scale = 1;
                while (true)
                {
                    int width = (int)(original.Width / scale);
                    int height = (int)(original.Height / scale);
                    if (width < windowSize || height < windowSize ||
                        !includeFull && (width < windowSize * 2 || height < windowSize * 2))
                    {
                        break;
                    }

                    using (var scaled = ScaleImage(original, width, height))
                    {
                        var bytes = GetBitmapBytes(scaled);
                        for (int y = 0; y + windowSize <= height; y += windowSize / 2)
                        {
                            for (int x = 0; x + windowSize <= width; x += windowSize / 2)
                            {
                                yield return ProcessBytes(bytes, scaled.Width, x, y);
                            }
                        }
                    }

                    scale *= Math.Sqrt(2);
                }
            }
        }

        /// <summary>
        /// Draws the whole image into a new 32-bit bitmap of the given size; the caller owns the
        /// bitmap and disposes it.
        /// </summary>
        private Bitmap ScaleImage(Image bitmap, int width, int height)
        {
            var scaled = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            using (Graphics graphics = Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;

                using (var attributes = new ImageAttributes())
                {
                    // Mirrored tiling makes bicubic sampling beyond the edges read mirrored image
                    // pixels rather than empty ones.
                    attributes.SetWrapMode(WrapMode.TileFlipXY);

                    graphics.DrawImage(bitmap, new Rectangle(0, 0, width, height),
                                       0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
                }
            }
            return scaled;
        }

        private byte[] GetBitmapBytes(Bitmap bitmap)
        {
            // Source:
            // http://msdn.microsoft.com/en-us/library/5ey6h79d.aspx

            var image = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                        ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            // At 32 bits per pixel each row is exactly Width × 4 bytes, so all rows can be copied
            // in one block.
            var bytes = new byte[bitmap.Width * bitmap.Height * 4];
            System.Runtime.InteropServices.Marshal.Copy(image.Scan0, bytes, 0, bytes.Length);
            bitmap.UnlockBits(image);

            // Holds one gray byte per pixel, in row-major order.
            var result = new byte[bitmap.Width * bitmap.Height];
            for (int i = 0; i < bytes.Length; i += 4)
            {
                // Each pixel is stored blue, green, red, unused; luma weights 0.299, 0.587 and 0.114
                // go to red, green and blue.
                result[i / 4] = (byte)Math.Round(0.299 * bytes[i + 2] + 0.587 * bytes[i + 1] + 0.114 * bytes[i]);
            }

            return result;
        }

        /// <summary>
        /// Copies the windowSize × windowSize block whose top-left is (x, y) from a row-major gray
        /// buffer of the given width, then normalizes it in place. With width 100, x 10 and y 5,
        /// row 0 starts at offset 510.
        /// </summary>
        private byte[] ProcessBytes(byte[] bytes, int width, int x, int y)
        {
            var normalized = new byte[windowSize * windowSize];
            for (int vy = 0; vy < windowSize; vy++)
            {
                Array.Copy(bytes, (y + vy) * width + x, normalized, vy * windowSize, windowSize);
            }

            RemoveLighting(normalized);
            NormalizeHistogram(normalized);
            return normalized;
        }

        /// <summary>
        /// Fits a plane a·x + b·y + c to the unmasked pixels by least squares and subtracts its
        /// slope part. Rows 0 to 2 of coef hold the normal equations, with the right-hand side in
        /// column 3; the matrix is symmetric, so only its upper half is summed.
        /// </summary>
        private void RemoveLighting(byte[] image)
        {
            var coef = new double[3, 4];
            int index = 0;

            for (int y = 0; y < windowSize; y++)
            {
                for (int x = 0; x < windowSize; x++)
                {
                    int value = image[index];
                    if (masked[index])
                    {
                        index++;
                        continue;
                    }

                    coef[0, 0] += x * x;
                    coef[0, 1] += x * y;
                    coef[0, 2] += x;

                    coef[1, 1] += y * y;
                    coef[1, 2] += y;

                    coef[0, 3] += x * value;
                    coef[1, 3] += y * value;
                    coef[2, 2] += 1.0;
                    coef[2, 3] += value;

                    index++;
                }
            }
            // Fills the lower half of the symmetric matrix from the upper half.
            coef[1, 0] = coef[0, 1];
            coef[2, 0] = coef[0, 2];
            coef[2, 1] = coef[1, 2];

            // Inverse matrix for paired linear equation.

            for (int k = 0; k < 3; k++)
            {
                // Gauss-Jordan elimination without pivoting leaves a, b and c in coef[0,3],
                // coef[1,3] and coef[2,3]. Columns run from 3 down to k so that the pivot
                // coef[k,k] is divided last, after it has served as the divisor for the others.
                for (int j = 3; j >= k; j--)
                {
                    coef[k, j] /= coef[k, k];
                }
                for (int i = 0; i < 3; i++)
                {
                    if (i == k)
                    {
                        continue;
                    }
                    // Descending j likewise keeps the multiplier coef[i,k] unchanged until its own
                    // column is updated last.
                    for (int j = 3; j >= k; j--)
                    {
                        coef[i, j] -= coef[i, k] * coef[k, j];
                    }
                }
            }

            index = 0;
            for (int y = 0; y < windowSize; y++)
            {
                for (int x = 0; x < windowSize; x++)
                {
                    // Only a·x + b·y is subtracted, so c, the mean level, stays. If the window's
                    // brightness is 100 + 2x, a is 2 and the pixel at x = 10 becomes 120 - 20 =
                    // 100. Masked pixels are corrected too, and results are clamped to 0 to 255.
                    int value = (int)Math.Round(x * coef[0, 3] + y * coef[1, 3]);
                    image[index] = (byte)Math.Max(0, Math.Min(255, image[index] - value));
                    index++;
                }
            }
        }

        /// <summary>
        /// Equalizes the histogram: counts come only from unmasked pixels, and the resulting table
        /// remaps every pixel.
        /// </summary>
        private void NormalizeHistogram(byte[] image)
        {
            var histogram = new int[256];
            int unmaskedCount = 0;
            for (int i = 0; i < image.Length; i++)
            {
                if (!masked[i])
                {
                    histogram[image[i]]++;
                    unmaskedCount++;
                }
            }

            var cumulativeHistogram = new int[256];
            cumulativeHistogram[0] = histogram[0];
            for (int i = 1; i < cumulativeHistogram.Length; i++)
            {
                cumulativeHistogram[i] = cumulativeHistogram[i - 1] + histogram[i];
            }

            // The running total never falls, so this is the count at level 0.
            int min = cumulativeHistogram.Min();
            for (int i = 0; i < histogram.Length; i++)
            {
                // Maps level v to (cdf[v] - min) / (unmasked - min) × 255, reusing histogram as
                // the lookup table. Unmasked values 10, 10, 20 and 30 give 128, 191 and 255.
                histogram[i] = (int)Math.Round((cumulativeHistogram[i] - min) / (unmaskedCount - (double)min) * 255);
            }

            for (int i = 0; i < image.Length; i++)
            {
                image[i] = (byte)histogram[image[i]];
            }
        }
    }
}
