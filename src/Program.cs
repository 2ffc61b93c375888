/*
 * Routes a command-line job to the trainer, converter, statistics or window loader. The convert
 * and windows jobs need a second argument; without one, they fall through to the usage message.
 */
namespace FaceDetection
{
    using System;

    public static class Program
    {
        /// <summary>
        /// Entry point; runs the job the first argument names, training when there is none.
        /// </summary>
        public static void Main(string[] args)
        {
            // Matching is case-sensitive, so any unlisted word prints usage rather than training.
            string command = args.Length > 0 ? args[0] : "train";
            if (command == "train")
                Trainer.Train();
            else if (command == "convert" && args.Length > 1)
                Converter.Convert(args[1]);
            else if (command == "progress")
                Statistics.CalculateProgress();
            else if (command == "find-best")
                Statistics.FindBest();
            else if (command == "calculate-best")
                Statistics.CalculateBest();
            else if (command == "windows" && args.Length > 1)
                foreach (var window in new Loader(false).LoadWindows(args[1]))
                    Console.WriteLine("{0} {1}", window.Item1, window.Item2);
            else
                Console.WriteLine("usage: [train | convert FOLDER | progress | find-best | calculate-best | windows IMAGE]");
        }
    }
}
