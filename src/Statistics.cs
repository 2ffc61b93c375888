/*
 * Post-processes the training logs in the Log folder, whose names start with the alternative index
 * that Trainer writes. CalculateProgress averages sampled log lines over the runs of each
 * alternative. FindBest picks, for each alternative, the run with the highest first-line score.
 * CalculateBest loads one chosen champion per alternative and counts its hits on positive and on
 * remaining samples.
 */
using System;
using System.IO;
using System.Linq;

using SharpNeat.Phenomes;

namespace FaceDetection
{
    class Statistics
    {
        public static void CalculateProgress()
        {
            // Each table is indexed by alternative (0 to 11) and sample point (0 to 39); an
            // alternative index of 12 or more throws.
            double[,] valid = new double[12, 40];
            double[,] validRelative = new double[12, 40];
            double[,] test = new double[12, 40];
            double[,] testRelative = new double[12, 40];
            double[,] original = new double[12, 40];
            double[,] overall = new double[12, 40];

            foreach (var filename in Directory.EnumerateFiles("Log", "*.txt"))
            {
                // The alternative is the text before the first underscore with leading zeros
                // removed, so 03_0012 gives 3, while 00_0005 trims to empty and maps to 0.
                string name = Path.GetFileNameWithoutExtension(filename).Split(new[] { '_' })[0].TrimStart('0');

                int alt = name.Length != 0 ? int.Parse(name) : 0;

                using (StreamReader reader = new StreamReader(filename))
                {
                    // Skips the first line, then reads 40 lines spaced 25 apart, taking six
                    // tab-separated columns from each.
                    reader.ReadLine();

                    for (int i = 0; i < 40; i++)
                    {
                        string[] parts = reader.ReadLine().Split(new[] { '\t' });

                        valid[alt, i] += double.Parse(parts[4]);
                        validRelative[alt, i] += double.Parse(parts[2]);
                        test[alt, i] += double.Parse(parts[6]);
                        testRelative[alt, i] += double.Parse(parts[7]);
                        original[alt, i] += double.Parse(parts[5]);
                        overall[alt, i] += double.Parse(parts[3]);

                        for (int j = 0; j < 24; j++)
                            reader.ReadLine();
                    }
                }
            }

            // Dividing by 30 averages over the 30 runs that Trainer makes per alternative. Each
            // alternative is written to its own file in the working directory, for example 03.txt.
            for (int i = 0; i < 12; i++)
                using (StreamWriter writer = new StreamWriter(String.Format("{0:00}.txt", i)))
                    for (int j = 0; j < 40; j++)
                        writer.WriteLine("{0:0.00000}\t{1:0.00000}\t{2:0.00000}\t{3:0.00000}\t{4:0.00000}\t{5:0.00000}",
                            valid[i, j] / 30, validRelative[i, j] / 30,
                            test[i, j] / 30, testRelative[i, j] / 30,
                            original[i, j] / 30, overall[i, j] / 30);
        }

        public static void FindBest()
        {
            // Scores start at zero, so an alternative whose runs never score above zero prints an
            // empty name followed by 0.
            double[] best = new double[12];
            string[] files = new string[12];

            foreach (var filename in Directory.EnumerateFiles("Log", "*.txt"))
            {
                string name = Path.GetFileNameWithoutExtension(filename).Split(new[] { '_' })[0].TrimStart('0');

                int alt = name.Length != 0 ? int.Parse(name) : 0;
                string firstLine;

                using (StreamReader reader = new StreamReader(filename))
                {
                    string line = reader.ReadLine();

                    // An empty log, of a run that has only just begun, is passed over.
                    if (String.IsNullOrEmpty(line))
                        continue;

                    firstLine = line;
                }

                double test = double.Parse(firstLine.Split(new[] { '\t' })[4]);

                // The strict comparison keeps the first file found on ties, in directory
                // enumeration order.
                if (test > best[alt])
                {
                    best[alt] = test;
                    files[alt] = Path.GetFileNameWithoutExtension(filename);
                }
            }

            for (int i = 0; i < 12; i++)
                Console.WriteLine(files[i] + " " + best[i]);
        }

        public static void CalculateBest()
        {
            // Entry i is the chosen run for alternative i; this order fixes the network column
            // that sets[i][alt] reads below.
            string[] filenames =
            {
                "00_0025", "01_0017",
                "02_0004", "03_0020",
                "04_0024", "05_0023",
                "06_0004", "07_0020",
                "08_0024", "09_0002",
                "10_0026", "11_0017"
            };

            Common.GetFactories();
            Common.GetDecoders();

            var networks = filenames
                .Select(b => Path.Combine("Log", b + ".xml"))
                .Select(path => Common.LoadNetwork(path))
                .ToList();

            Evaluator evaluator = new Evaluator(new Loader(true), 0, true);
            var sets = evaluator.CreateScoutingMatrix(networks).ToList();
            int positivesCount = Loader.PositivesCount();

            for (int alt = 0; alt < 12; alt++)
            {
                int correct = 0;

                // The rows of the positives come first in the scouting matrix and count as correct
                // hits, the rest as wrong ones, per network column.
                for (int i = 0; i < positivesCount; i++)
                    if (sets[i][alt] == '1')
                        correct++;

                int wrong = 0;

                for (int i = positivesCount; i < sets.Count; i++)
                    if (sets[i][alt] == '1')
                        wrong++;

                // Prints the hits among positives, then the hits among the remaining rows.
                Console.WriteLine("{0} {1}", correct, wrong);
            }
        }
    }
}
