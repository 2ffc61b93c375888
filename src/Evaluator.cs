/*
 * Scores SharpNEAT black boxes as face detectors: each sample's pixels are fed as their distance
 * from the average positive image, and the single output should be 1 for a face and 0 otherwise.
 * Evaluate works on a random working subset of 500 positive and 1500 negative indices, which
 * ExpandSets grows with the samples the given boxes get most wrong. FullyValidate and
 * CreateScoutingMatrix instead run every loaded sample, giving pass rates and a pass/fail string
 * per sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpNeat.Core;
using SharpNeat.Phenomes;
using SharpNeat.Utility;

namespace FaceDetection
{
    internal sealed class Evaluator : IPhenomeEvaluator<IBlackBox>
    {
        /// <summary>
        /// A positive passes when its error is below 0.1 (output above 0.9); a negative passes when
        /// its error is below 0.9, that is output below 0.9.
        /// </summary>
        private const double PositiveOutput = 1, NegativeOutput = 0, PositiveError = .1, NegativeError = .9;

        private readonly double factor;
        private readonly FastRandom random;
        private readonly List<byte[]> allPositives, allNegatives;
        private readonly byte[] averagePositive;

        private readonly HashSet<int> positives, negatives;

        public Evaluator(Loader loader, double factor, bool initSets = true)
        {
            this.factor = factor;
            this.random = new FastRandom();
            this.allPositives = loader.GetPositives();
            this.allNegatives = loader.GetNegatives();

            // Calculate average positive image
            int[] sum = new int[this.allPositives[0].Length];
            // Integer sums per pixel, then truncating division; every positive is read up to the
            // length of the first one.
            foreach (byte[] inputs in this.allPositives)
                for (int i = 0; i < sum.Length; i++)
                    sum[i] += inputs[i];
            this.averagePositive = new byte[sum.Length];
            for (int i = 0; i < sum.Length; i++)
                this.averagePositive[i] = (byte)(sum[i] / this.allPositives.Count);

            // [500, 1500] chosen by fair dice roll
            if (initSets)
            {
                this.positives = new HashSet<int>();
                // Indices are drawn until 500 distinct ones are held, so the loader must supply at
                // least 500 positives and 1500 negatives or the loop never ends.
                while (this.positives.Count != 500)
                    this.positives.Add(this.random.Next(this.allPositives.Count));
                this.negatives = new HashSet<int>();
                while (this.negatives.Count != 1500)
                    this.negatives.Add(this.random.Next(this.allNegatives.Count));
            }
        }

        public ulong EvaluationCount { get; set; }

        public FitnessInfo Evaluate(IBlackBox box)
        {
            ++this.EvaluationCount;
            double positiveFitness = positives.Count;
            int truePositives = 0;
            foreach (var index in positives)
            {
                var error = this.CalculateError(box, this.allPositives[index], PositiveOutput);
                // Each sample is worth one point: an error under 0.5 costs its square, any larger
                // error costs the whole point; for example 0.3 costs 0.09 and 0.6 costs 1.
                positiveFitness -= error < .5 ? error * error : 1;
                if (error < PositiveError) ++truePositives;
            }

            double negativeFitness = negatives.Count;
            int trueNegatives = 0;
            foreach (var index in negatives)
            {
                var error = this.CalculateError(box, this.allNegatives[index], NegativeOutput);
                negativeFitness -= error < .5 ? error * error : 1;
                if (error < NegativeError) ++trueNegatives;
            }

            // Both halves are normalised to 0..1 and mixed by factor, so with factor in 0..1 the
            // result lies between 0 and 100 whatever the set sizes.
            var balancedFitness = this.factor * positiveFitness / positives.Count +
                                  (1 - this.factor) * negativeFitness / negatives.Count;

            return new FitnessInfo(balancedFitness * 100, null);
        }

        public double CalculateError(IBlackBox box, byte[] inputs, double expected)
        {
            // State is cleared so one sample cannot affect the next; each input is the absolute
            // difference from the average positive, scaled to 0..1.
            box.ResetState();
            for (var i = 0; i < inputs.Length; ++i)
                box.InputSignalArray[i] = Math.Abs(inputs[i] - this.averagePositive[i]) / 255.0;
            box.Activate();
            return Math.Abs(box.OutputSignalArray[0] - expected);
        }

        public void Reset()
        {
        }

        public bool StopConditionSatisfied { get; set; }

        public void ExpandSets(IList<IBlackBox> boxes)
        {
            this.ExpandSet(this.positives, this.allPositives, 10, boxes, PositiveOutput);
            this.ExpandSet(this.negatives, this.allNegatives, 30, boxes, NegativeOutput);
        }

        private void ExpandSet(HashSet<int> current, List<byte[]> all, int count, IList<IBlackBox> boxes, double output)
        {
            // Candidates are scored by their error summed over all boxes, so three boxes erring
            // 0.2 each give 0.6 and pass the 0.5 threshold; the worst are added first, up to count
            // (10 positives, 30 negatives per call).
            var newEntries = from i in Enumerable.Range(0, all.Count)
                             where !current.Contains(i)
                             select new { Index = i, Error = boxes.AsParallel().Sum(box => this.CalculateError(box, all[i], output)) } into entry
                             where entry.Error > .5
                             orderby entry.Error descending
                             select entry.Index;
            foreach (var newEntry in newEntries.Take(count))
                current.Add(newEntry);
        }

        public string FullyValidate(IBlackBox box)
        {
            var positives = this.allPositives.Where(p => this.CalculateError(box, p, PositiveOutput) < PositiveError).Count();
            var negatives = this.allNegatives.Where(n => this.CalculateError(box, n, NegativeOutput) < NegativeError).Count();

            // Both numbers are percentages of the full lists, tab-separated with five decimals.
            return string.Format("{0:0.00000}\t{1:0.00000}", positives / (double)this.allPositives.Count * 100,
                                                             negatives / (double)this.allNegatives.Count * 100);
        }

        public IEnumerable<string> CreateScoutingMatrix(IList<IBlackBox> boxes)
        {
            for (var i = 0; i < this.allPositives.Count; i++)
                yield return this.CreateScoutingRow(this.allPositives[i], PositiveOutput, PositiveError, boxes);
            for (var i = 0; i < this.allNegatives.Count; i++)
                yield return this.CreateScoutingRow(this.allNegatives[i], NegativeOutput, NegativeError, boxes);
        }

        private string CreateScoutingRow(byte[] inputs, double output, double error, IList<IBlackBox> boxes)
        {
            // AsOrdered keeps characters in box order: '0' where the box passes the sample, '1'
            // where it fails; rows list all positives, then all negatives.
            return string.Concat(boxes.AsParallel().AsOrdered().Select(box => this.CalculateError(box, inputs, output) < error ? "0" : "1"));
        }
    }
}
