/*
 * Base for network nodes whose subclasses define the activation. Activate stores the output and
 * adds it, times each link weight, to every target's Input, so each target must activate after all
 * of its sources.
 */
using System.Collections.Generic;

namespace FaceDetection.Neural
{
    public abstract class Node
    {
        private readonly List<Link> links;

        protected abstract double CalculateOutput();

        public double Input { get; set; }

        public double Output { get; private set; }

        public Node()
        {
            links = new List<Link>();
        }

        public void AddLink(Node node, double weight)
        {
            links.Add(new Link(node, weight));
        }

        public void Activate()
        {
            Output = CalculateOutput();

            foreach (Link link in links)
                link.Node.Input += link.Weight * Output;
        }
    }
}
