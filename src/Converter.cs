/*
 * For photos with both eyes marked and no glasses, beard or mustache, decompresses the bzip2 raw
 * image, rotates and crops it so the eyes sit level at fixed spots, and saves it as a JPEG.
 * Convert walks the ground-truth folders and picks the underscore-named files, ReadTruth parses
 * one into a dictionary, and ConvertFile uses its "relative" path and eye coordinates to build the
 * crop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Ionic.BZip2;

namespace FaceDetection
{
    /// <summary>
    /// Turns the labelled photo collection into eye-aligned face crops under Images/Positives, one
    /// JPEG per accepted ground-truth file.
    /// </summary>
    internal static class Converter
    {
        /// <summary>
        /// Relative to the working directory; Convert creates it before any file is written.
        /// </summary>
        private static readonly string OutputPath = Path.Combine("Images", "Positives");

        public static void Convert(string inputPath)
        {
            Directory.CreateDirectory(OutputPath);

            string groundTruths = Path.Combine(inputPath, "data", "ground_truths", "name_value");

            foreach (string folder in Directory.EnumerateDirectories(groundTruths))
            {
                foreach (string path in Directory.EnumerateFiles(folder))
                {
                    // Ignore files with no index
                    if (Path.GetFileName(path).Contains('_'))
                        ConvertFile(path, inputPath);
                }
            }
        }

        private static Dictionary<string, string> ReadTruth(string path)
        {
            var output = new Dictionary<string, string>();
            // Reading stops at the first empty line or end of file; a line that does not split
            // into exactly two parts on '=' is skipped, and a repeated key keeps its last value.
            using (StreamReader reader = new StreamReader(path))
            {
                while(true)
                {
                    string line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                        break;
                    string[] pair = line.Split('=');
                    if (pair.Length == 2)
                        output[pair[0]] = pair[1];
                }
            }
            return output;
        }

        private static void ConvertFile(string filepath, string inputPath)
        {
            Dictionary<string, string> truth = ReadTruth(filepath);

            // Ignore images that are missing eyes or beardy or has glasses
            if (!truth.ContainsKey("left_eye_coordinates") || (truth["glasses"] == "Yes" || truth["beard"] == "Yes" || truth["mustache"] == "Yes"))
                return;

            // Read data
            byte[] bytes = new byte[512 * 768 * 4];
            // The "relative" value is joined to the input root; the stream holds a three-line text
            // header followed by 512x768 pixels of three bytes each.
            using (var fs = new FileStream(Path.Combine(inputPath, truth["relative"]), FileMode.Open, FileAccess.Read))
            using (var bzip = new BZip2InputStream(fs))
            {
                // Skip header
                for (int i = 0; i < 3;)
                {
                    while (bzip.ReadByte() != '\n') ;
                    ++i;
                }
                // Read data to byte[]. Values are mixed up: BGR -> RGB. Alpha channel is skipped
                for (int i = 0; i < bytes.Length; i += 4)
                {
                    // Each pixel takes three stream bytes and leaves the fourth byte of its slot
                    // at zero, which Format32bppRgb does not use.
                    bytes[i + 2] = (byte)bzip.ReadByte();
                    bytes[i + 1] = (byte)bzip.ReadByte();
                    bytes[i + 0] = (byte)bzip.ReadByte();
                }
            }

            // Create bitmap
            using (var image = new Bitmap(512, 768, PixelFormat.Format32bppRgb))
            {
                // Copy data to the bitmap
                BitmapData data = image.LockBits(new Rectangle(0, 0, 512, 768), ImageLockMode.WriteOnly, image.PixelFormat);
                // Rows are 512 * 4 = 2048 bytes, so the flat array matches the locked rows without
                // padding.
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                image.UnlockBits(data);

                // Read coordinates
                int[] leftEyeCoordinates = truth["left_eye_coordinates"].Split(' ').Select(p => int.Parse(p)).ToArray();
                int[] rightEyeCoordinates = truth["right_eye_coordinates"].Split(' ').Select(p => int.Parse(p)).ToArray();

                // Calculate

                var dx = leftEyeCoordinates[0] - rightEyeCoordinates[0];
                // Crop size scales with eye distance: for eyes 100 px apart, margin is 25 and the
                // square is 150 px, leaving 25 px beside each eye.
                var margin = dx / 4;
                var length = margin * 6;
                // Angle of the eye line in degrees, measured from the right eye to the left eye.
                var alpha = (float)(Math.Atan2(leftEyeCoordinates[1] - rightEyeCoordinates[1], leftEyeCoordinates[0] - rightEyeCoordinates[0]) / Math.PI * 180);

                // Reposition

                using (var target = new Bitmap(length, length, PixelFormat.Format24bppRgb))
                {
                    using (var gr = Graphics.FromImage(target))
                    {
                        gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        gr.CompositingQuality = CompositingQuality.HighQuality;
                        gr.SmoothingMode = SmoothingMode.HighQuality;

                        // With Append the steps run in this order: move the right eye to the
                        // origin, rotate the left eye onto the x axis, then shift both by margin,
                        // so the right eye lands at (margin, margin) and the left eye at about (5
                        // * margin, margin).
                        gr.TranslateTransform(-rightEyeCoordinates[0], -rightEyeCoordinates[1], MatrixOrder.Append);
                        gr.RotateTransform(-alpha, MatrixOrder.Append);
                        gr.TranslateTransform(margin, margin, MatrixOrder.Append);
                        gr.DrawImage(image, Point.Empty);
                    }

                    // Save
                    string outputFile = Path.GetFileNameWithoutExtension(truth["relative"]);
                    // The first installed JPEG encoder is used at quality 95; a name like
                    // x.ppm.bz2 yields x.jpg after both extension steps.
                    ImageCodecInfo jpgEncoder = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters encoderParameters = new EncoderParameters();
                    encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
                    target.Save(Path.Combine(OutputPath, Path.ChangeExtension(outputFile, "jpg")), jpgEncoder, encoderParameters);
                }
            }
        }
    }
}
