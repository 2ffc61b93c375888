/*
 * Stores sparse vectors as (id, weight) points in ascending id order and provides an average and a
 * squared distance over any IVector. Distance walks both vectors in step and relies on that
 * ascending order, which Center produces by sorting.
 */
using System.Collections.Generic;
using System.Linq;

namespace FaceDetection.Evolution
{
    public sealed class Vector : IVector
    {
        private readonly List<Point> points;
        private Vector(List<Point> points)
        {
            this.points = points;
        }

        public int Count
        {
            get { return points.Count; }
        }

        public int GetId(int index)
        {
            return points[index].Id;
        }

        public double GetWeight(int index)
        {
            return points[index].Weight;
        }

        /// <summary>
        /// Averages weights id by id and divides by the number of vectors, so an id missing from a
        /// vector counts as 0: {1:2} and {1:4, 2:2} give {1:3, 2:1}. No vectors gives an empty
        /// vector.
        /// </summary>
        public static Vector Center(IEnumerable<IVector> vectors)
        {
            int count = 0;
            var weights = new Dictionary<int, double>();
            foreach (var vector in vectors)
            {
                count++;
                for (int i = 0; i < vector.Count; i++)
                {
                    double weight;
                    // TryGetValue leaves weight at 0 for an unseen id, which starts its sum.
                    weights.TryGetValue(vector.GetId(i), out weight);
                    weights[vector.GetId(i)] = weight + vector.GetWeight(i);
                }
            }
            var points = weights.Keys.OrderBy(i => i).Select(i => new Point(i, weights[i] / count)).ToList();
            return new Vector(points);
        }

        /// <summary>
        /// Computes the squared Euclidean distance, with no square root, by merging the two id
        /// lists; an id in only one vector adds its weight squared. {1:3} against {1:1, 2:2} gives
        /// 2² + 2² = 8. Both inputs must list ids in ascending order.
        /// </summary>
        public static double Distance(IVector first, IVector second)
        {
            double result = 0;
            int fi = 0, si = 0;
            while (fi < first.Count || si < second.Count)
            {
                double weight;
                // Takes from first when second is used up or first's id is smaller; the Count
                // tests keep GetId from reading past the end.
                if (si == second.Count || fi < first.Count && first.GetId(fi) < second.GetId(si))
                {
                    weight = first.GetWeight(fi);
                    fi++;
                }
                else if (fi == first.Count || first.GetId(fi) > second.GetId(si))
                {
                    weight = second.GetWeight(si);
                    si++;
                }
                else
                {
                    weight = first.GetWeight(fi) - second.GetWeight(si);
                    fi++;
                    si++;
                }
                result += weight * weight;
            }
            return result;
        }

        private sealed class Point
        {
            private readonly int id;
            private readonly double weight;

            public int Id
            {
                get { return id; }
            }

            public double Weight
            {
                get { return weight; }
            }

            public Point(int id, double weight)
            {
                this.id = id;
                this.weight = weight;
            }
        }
    }
}
