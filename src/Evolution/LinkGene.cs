/*
 * Holds the fixed endpoints of a directed link along with its changeable weight and flags. The
 * Id-based comparison gives the order that Genome's link insertion and crossover merge rely on.
 */
using System;

namespace FaceDetection.Evolution
{
    /// <summary>
    /// Link gene identified by Id; Weight, IsEnabled and IsMutable do not affect equality or order.
    /// </summary>
    public sealed class LinkGene : IComparable<LinkGene>
    {
        private readonly int id;
        private readonly NodeGene from, to;

        public int Id
        {
            get { return id; }
        }

        public NodeGene From
        {
            get { return from; }
        }

        public NodeGene To
        {
            get { return to; }
        }

        public bool IsEnabled { get; set; }

        public bool IsMutable { get; set; }

        public double Weight { get; set; }

        public LinkGene(int id, NodeGene from, NodeGene to)
        {
            this.id = id;
            this.from = from;
            this.to = to;
        }

        public override bool Equals(object obj)
        {
            LinkGene that = obj as LinkGene;

            if (that == null)
                return false;

            // Two links with the same Id but different endpoints still compare equal.
            return id == that.id;
        }

        public override int GetHashCode()
        {
            return id;
        }

        public int CompareTo(LinkGene other)
        {
            // A lower Id sorts first; a null other throws NullReferenceException.
            return id.CompareTo(other.id);
        }
    }
}
