/*
 * Holds a node's type and its fixed depth, which Genome.AddLink compares so that links point only
 * to deeper nodes. The Id-based comparison orders Genome's node list.
 */
using System;

namespace FaceDetection.Evolution
{
    /// <summary>
    /// Node gene identified solely by Id; equality, hashing and order use only Id.
    /// </summary>
    public sealed class NodeGene : IComparable<NodeGene>
    {
        private readonly int id;
        private readonly NodeType type;
        private readonly double depth;

        public int Id
        {
            get { return id; }
        }

        public NodeType Type
        {
            get { return type; }
        }

        public double Depth
        {
            get { return depth; }
        }

        public NodeGene(int id, NodeType type, double depth)
        {
            this.id = id;
            this.type = type;
            this.depth = depth;
        }

        public override bool Equals(object obj)
        {
            NodeGene that = obj as NodeGene;

            if (that == null)
                return false;

            // Equality doubles as a check: two distinct instances with the same Id throw, so every
            // Id must map to one shared object.
            if (id == that.id && !ReferenceEquals(this, obj))
                throw new Exception();

            return id == that.id;
        }

        public override int GetHashCode()
        {
            return id;
        }

        public int CompareTo(NodeGene other)
        {
            // Ascending by Id; a null other throws NullReferenceException.
            return id.CompareTo(other.id);
        }
    }
}
