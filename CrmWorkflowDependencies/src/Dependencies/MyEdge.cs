/*
 * Defines QuickGraph edges between Vertex nodes; an edge carries a label, a pair of port names, or
 * a category (in CategoryEdge), and whatever its constructor doesn't set stays null.
 */
using QuickGraph;

namespace CrmWorkflowDependencies.Dependencies
{
    public class MyEdge : Edge<Vertex>
    {
        public string PortFrom { get; private set; }
        public string PortTo { get; private set; }
        public string Label { get; private set; }

        /// <summary>
        /// Chains to the two-vertex constructor, so PortFrom and PortTo stay null.
        /// </summary>
        public MyEdge(Vertex vertexFrom, string label, Vertex vertexTo)
            : this(vertexFrom, vertexTo)
        {
            this.Label = label;
        }
        /// <summary>
        /// Label stays null when the ports are given.
        /// </summary>
        public MyEdge(Vertex vertexFrom, string portFrom, Vertex vertexTo, string portTo)
            : base(vertexFrom, vertexTo)
        {
            this.PortFrom = portFrom;
            this.PortTo = portTo;
        }
        public MyEdge(Vertex vertexFrom, Vertex vertexTo)
            : base(vertexFrom, vertexTo)
        {
        }
    }

    public class CategoryEdge : MyEdge
    {
        public string Category { get; private set; }

        /// <summary>
        /// Sets only the category; Label and both ports stay null.
        /// </summary>
        public CategoryEdge(Vertex vertexFrom, string category, Vertex vertexTo)
            : base(vertexFrom, vertexTo)
        {
            this.Category = category;
        }
    }
}
