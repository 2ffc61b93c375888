/*
 * An immutable pair of a node and a connection weight. Both are set once in the constructor and
 * only read through the properties afterwards.
 */
namespace FaceDetection.Neural
{
    public sealed class Link
    {
        private readonly Node node;
        private readonly double weight;

        public Link(Node node, double weight)
        {
            this.node = node;
            this.weight = weight;
        }

        public Node Node
        {
            get { return this.node; }
        }

        public double Weight
        {
            get { return this.weight; }
        }
    }
}
