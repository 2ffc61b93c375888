/*
 * Runs Program.Main end to end for each command: train, convert, progress, find-best,
 * calculate-best and windows. Each test runs inside a WorkFolder, so files land in a fresh
 * temporary working folder that is deleted afterwards. The working directory is process-wide, so
 * these tests depend on the assembly's disabled test parallelization. Printed output is captured
 * by CaptureOutput and parsed with regular expressions; written files are read back from Log/ and
 * Images/. WriteLog builds twelve-column tab-separated logs, and ReadShared reads a log while
 * another thread still writes it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Ionic.BZip2;
using SharpNeat.Genomes.Neat;
using Xunit;

namespace FaceDetection.Tests
{
    /// <summary>
    /// One test a command of Program.Main, each in its own working folder.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Champion file names, one per alternative, in the alt_iteration form of the Log files.
        /// Calculate-best looks up a genome under each of these names.
        /// </summary>
        private static readonly string[] ChampionNames =
        {
            "00_0025", "01_0017", "02_0004", "03_0020", "04_0024", "05_0023",
            "06_0004", "07_0020", "08_0024", "09_0002", "10_0026", "11_0017"
        };

        [Fact]
        public void TrainLogsEveryGenerationAndSavesTheChampion()
        {
            // 500 noise positives and one noise negative give the trainer images to evaluate.
            using (new WorkFolder(500))
            {
                // Every other run has its champion already, so Train runs 00_0000 alone.
                for (int alt = 0; alt < 12; alt++)
                    for (int iter = alt == 0 ? 1 : 0; iter < 30; iter++)
                        File.WriteAllText(Path.Combine("Log", string.Format("{0:00}_{1:0000}.xml", alt, iter)), string.Empty);

                // Main runs with no arguments on its own thread, so the test can watch the log
                // grow and then stop the run.
                var train = new Thread(() => Program.Main(new string[0]));
                train.Start();
                string log = Path.Combine("Log", "00_0000.txt");
                // The loop waits until three generations are logged. The file is opened with
                // shared access so the read does not clash with the trainer's open writer.
                while (ReadShared(log).Length < 3)
                    Thread.Sleep(200);

                // Train stops a run at generation 1000; the test stops it sooner through its evaluator.
                var evaluator = (Evaluator)typeof(Trainer).GetField("evaluator", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                evaluator.StopConditionSatisfied = true;
                // The five-minute bound makes a trainer that ignores the stop flag fail the test
                // instead of hanging it.
                Assert.True(train.Join(TimeSpan.FromMinutes(5)));

                var lines = File.ReadAllLines(log).Select(line => line.Split('\t')).ToList();
                // Column 0 must count generations from 0 with no gaps, and every line must have 12
                // fields.
                Assert.Equal(Enumerable.Range(0, lines.Count).Select(i => i.ToString()), lines.Select(line => line[0]));
                Assert.All(lines, line => Assert.Equal(12, line.Length));
                var champion = lines.Select(line => double.Parse(line[4])).ToList();
                // Column 4, the champion fitness, must never drop from one generation to the next.
                Assert.Equal(champion.OrderBy(f => f), champion);
                // The saved champion must load back as a network with exactly one output.
                Assert.Single(Common.LoadNetwork(Path.Combine("Log", "00_0000.xml")).OutputSignalArray);
            }
        }

        [Fact]
        public void ConvertCropsAlignedFacesAndSkipsGlasses()
        {
            using (new WorkFolder())
            {
                // Each picture has a ground-truth file under the subject's folder. The file gives
                // the image path, the eye coordinates and the glasses, beard and mustache flags as
                // key=value lines.
                string truths = Path.Combine("collection", "data", "ground_truths", "name_value", "00001");
                Directory.CreateDirectory(truths);
                Directory.CreateDirectory(Path.Combine("collection", "data", "images"));
                foreach (var name in new[] { "00001_fa", "00001_fb" })
                {
                    File.WriteAllLines(Path.Combine(truths, name + ".txt"), new[]
                    {
                        "relative=data/images/" + name + ".ppm.bz2",
                        "left_eye_coordinates=300 400",
                        "right_eye_coordinates=200 400",
                        "glasses=" + (name == "00001_fb" ? "Yes" : "No"),
                        "beard=No",
                        "mustache=No"
                    });

                    // A black 512x768 picture with a white 5x5 block on each eye.
                    var pixels = new byte[512 * 768 * 3];
                    // Rows 398 to 402 over columns 198 to 202 and 298 to 302 are set white, giving
                    // 5x5 blocks centred on the eye coordinates (200, 400) and (300, 400).
                    for (int y = 398; y <= 402; y++)
                        for (int x = 198; x <= 302; x++)
                            if (x <= 202 || x >= 298)
                                pixels[(y * 512 + x) * 3] = pixels[(y * 512 + x) * 3 + 1] = pixels[(y * 512 + x) * 3 + 2] = 255;
                    // The image is written as a binary PPM (P6 header: width, height, maximum
                    // value) compressed with BZip2, the .ppm.bz2 file the ground truth names.
                    using (var file = File.Create(Path.Combine("collection", "data", "images", name + ".ppm.bz2")))
                    using (var bzip = new BZip2OutputStream(file))
                    {
                        var header = System.Text.Encoding.ASCII.GetBytes("P6\n512 768\n255\n");
                        bzip.Write(header, 0, header.Length);
                        bzip.Write(pixels, 0, pixels.Length);
                    }
                }

                Program.Main(new[] { "convert", "collection" });

                // 00001_fb is marked with glasses, so no crop may be written for it.
                Assert.False(File.Exists(Path.Combine("Images", "Positives", "00001_fb.jpg")));
                using (var crop = new Bitmap(Path.Combine("Images", "Positives", "00001_fa.jpg")))
                {
                    // Eyes 100 apart give a margin of 25 and a 150x150 crop with the eyes at (25, 25)
                    // and (125, 25).
                    Assert.Equal(new Size(150, 150), crop.Size);
                    // Bright green at both eye points and dark green at the centre show that the
                    // crop is aligned on the eyes, not merely the right size.
                    Assert.True(crop.GetPixel(25, 25).G > 200);
                    Assert.True(crop.GetPixel(125, 25).G > 200);
                    Assert.True(crop.GetPixel(75, 75).G < 50);
                }
            }
        }

        [Fact]
        public void ProgressAveragesEveryTwentyFifthGenerationIntoTablesInTheWorkingFolder()
        {
            using (new WorkFolder())
            {
                // Only run 03_0000 has a log, 1001 generations long, yet a table is still expected
                // for every alternative.
                WriteLog("03_0000", 1001);
                Program.Main(new[] { "progress" });

                Assert.All(Enumerable.Range(0, 12), i => Assert.True(File.Exists(string.Format("{0:00}.txt", i))));
                var rows = File.ReadAllLines("03.txt").Select(row => row.Split('\t').Select(double.Parse).ToArray()).ToList();
                // Generations run from 0 to 1000, and 1 + 25j stays within them for j = 0 to 39,
                // which gives 40 rows.
                Assert.Equal(40, rows.Count);
                // Row j is generation 1 + 25j: champion fitness, mean fitness, the two validation
                // figures, champion and mean complexity, each over 30 runs.
                Assert.Equal(new[] { 26 / 30.0, 13 / 30.0, 1 / 30.0, 2 / 30.0, 52 / 30.0, 130 / 30.0 }.Select(v => Math.Round(v, 5)), rows[1]);
            }
        }

        [Fact]
        public void FindBestPassesOverEmptyLogs()
        {
            using (new WorkFolder())
            {
                for (int alt = 0; alt < 5; alt++)
                {
                    // An empty log in each of alternatives 0 to 4 must be passed over without
                    // error.
                    File.WriteAllText(Path.Combine("Log", string.Format("{0:00}_0005.txt", alt)), string.Empty);
                    WriteLog(string.Format("{0:00}_0000", alt), 1, alt);
                    // Run 0009 starts at champion alt + 10, above run 0000 at alt, so 0009 should
                    // win in each alternative.
                    WriteLog(string.Format("{0:00}_0009", alt), 1, alt + 10);
                }

                string output = CaptureOutput(() => Program.Main(new[] { "find-best" }));

                // Alternatives 5 to 11 have no logs, so each prints an empty name and a fitness of
                // 0.
                var expected = Enumerable.Range(0, 5).Select(alt => string.Format("{0:00}_0009 {1}", alt, alt + 10)).Concat(Enumerable.Repeat(" 0", 7));
                Assert.Equal(expected, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            }
        }

        [Fact]
        public void CalculateBestCountsMissesOfEachChampionAmongPositivesAndNegatives()
        {
            using (new WorkFolder(500))
            {
                var factories = Common.GetFactories();
                // A random single-genome champion from each alternative's own factory is written
                // under the name calculate-best looks up.
                for (int alt = 0; alt < 12; alt++)
                    using (var writer = XmlWriter.Create(Path.Combine("Log", ChampionNames[alt] + ".xml"), new XmlWriterSettings { Indent = true }))
                        NeatGenomeXmlIO.WriteComplete(writer, factories[alt]().CreateGenomeList(1)[0], true);

                string output = CaptureOutput(() => Program.Main(new[] { "calculate-best" }));

                // Each output line of two integers is read as one champion's misses among
                // positives and among negatives.
                var counts = Regex.Matches(output, @"^(\d+) (\d+)$", RegexOptions.Multiline).Select(m => new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) }).ToList();
                // The negative count from Loader(true) bounds the second number of every line.
                int negatives = new Loader(true).GetNegatives().Count;
                Assert.Equal(12, counts.Count);
                Assert.All(counts, c => Assert.True(c[0] <= 500 && c[1] <= negatives));
                // Random networks are expected to miss at least one image in at least one of the
                // twelve alternatives.
                Assert.Contains(counts, c => c[0] + c[1] > 0);
            }
        }

        [Fact]
        public void WindowsListsEveryScaleAndRotation()
        {
            using (new WorkFolder())
            {
                // The image is blank, since only window positions are checked.
                using (var image = new Bitmap(48, 48))
                    image.Save("image.png");

                string output = CaptureOutput(() => Program.Main(new[] { "windows", "image.png" }));

                // Each match gives one window's level, X, Y, width and height.
                var windows = Regex.Matches(output, @"(\d+) \{X=(-?\d+),Y=(-?\d+),Width=(\d+),Height=(\d+)\}").Select(m => m.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray()).ToList();
                // Unrotated, level 0 has 29x29 windows of 20 pixels; then come smaller scales, then the
                // passes at +20 and -20 degrees.
                Assert.Equal(new[] { 0, 0, 0, 20, 20 }, windows[0]);
                // 48 − 20 + 1 = 29 positions each way give 29 × 29 level-0 windows, listed before
                // any other level.
                Assert.Equal(29 * 29, windows.TakeWhile(w => w[0] == 0).Count());
                // A level-4 window wider than 20 pixels shows that smaller scales map back to
                // larger windows on the original image.
                Assert.Contains(windows, w => w[0] == 4 && w[3] > 20);
                // More than 29 × 29 level-0 windows overall, because each rotated pass has its own
                // level 0.
                Assert.True(windows.Count(w => w[0] == 0) > 29 * 29);
                // Three degree signs, one per pass: unrotated, +20 and −20.
                Assert.Equal(3, Regex.Matches(output, "°").Count);
            }
        }

        /// <summary>
        /// One line per generation g, in order: g, "C", g/2, 5g, the champion (firstChampion at g =
        /// 0, else g), 2g, then the constants 1 to 6.
        /// </summary>
        private static void WriteLog(string name, int generations, double firstChampion = 0)
        {
            File.WriteAllLines(Path.Combine("Log", name + ".txt"), Enumerable.Range(0, generations).Select(g => string.Join("\t",
                g, "C", g / 2.0, 5 * g, g == 0 ? firstChampion : g, 2 * g, 1, 2, 3, 4, 5, 6)));
        }

        private static string[] ReadShared(string path)
        {
            if (!File.Exists(path))
                return new string[0];
            // FileShare.ReadWrite lets the file open while the training thread still holds it for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The previous writer is restored in finally, so a command that throws cannot leave later
        /// tests writing into this StringWriter.
        /// </summary>
        private static string CaptureOutput(Action action)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }

            return writer.ToString();
        }
    }
}
