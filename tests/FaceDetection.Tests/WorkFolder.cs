using System;
using System.Drawing;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FaceDetection.Tests
{
    /// <summary>
    /// A new temporary folder, made the working folder, holding Log/ and Images/; given a count, it
    /// holds that many 20x20 noise images as positives and one 430x430 noise image as negatives
    /// (1764 windows at the first scale).
    /// </summary>
    internal sealed class WorkFolder : IDisposable
    {
        private readonly string previous;

        public WorkFolder(int positives = 0)
        {
            this.previous = Environment.CurrentDirectory;
            FullName = Directory.CreateTempSubdirectory("facedetection").FullName;
            Environment.CurrentDirectory = FullName;
            Directory.CreateDirectory("Log");
            Directory.CreateDirectory(Path.Combine("Images", "Positives"));
            Directory.CreateDirectory(Path.Combine("Images", "Negatives"));
            var random = new Random(positives);
            for (int i = 0; i < positives; i++)
            {
                SaveNoise(Path.Combine("Images", "Positives", i + ".png"), 20, random);
            }

            if (positives > 0)
            {
                SaveNoise(Path.Combine("Images", "Negatives", "0.png"), 430, random);
            }
        }

        public string FullName { get; private set; }

        public void Dispose()
        {
            Environment.CurrentDirectory = this.previous;
            Directory.Delete(FullName, true);
        }

        private static void SaveNoise(string path, int size, Random random)
        {
            using (var bitmap = new Bitmap(size, size))
            {
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                    }
                }

                bitmap.Save(path);
            }
        }
    }
}
