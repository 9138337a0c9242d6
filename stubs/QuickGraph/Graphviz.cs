// Stand-in for QuickGraph.Graphviz: writes a graph as DOT text, every vertex and edge with the
// attributes its formatter was given, and hands the text to an IDotEngine.
using System;
using System.Collections.Generic;
using System.Text;
using QuickGraph.Graphviz.Dot;

namespace QuickGraph.Graphviz
{
    public interface IDotEngine
    {
        string Run(GraphvizImageType imageType, string dot, string outputFileName);
    }

    public class FormatVertexEventArgs<TVertex> : EventArgs
    {
        public TVertex Vertex { get; internal set; }
        public GraphvizVertex VertexFormatter { get; internal set; }
    }

    public class FormatEdgeEventArgs<TVertex, TEdge> : EventArgs
    {
        public TEdge Edge { get; internal set; }
        public GraphvizEdge EdgeFormatter { get; internal set; }
    }

    public class GraphvizAlgorithm<TVertex, TEdge> where TEdge : QuikGraph.IEdge<TVertex>
    {
        readonly IEdgeListGraph<TVertex, TEdge> graph;

        public GraphvizAlgorithm(IEdgeListGraph<TVertex, TEdge> graph)
        {
            this.graph = graph;
            GraphFormat = new GraphvizGraph();
            CommonVertexFormat = new GraphvizVertex();
        }

        public GraphvizGraph GraphFormat { get; private set; }
        public GraphvizVertex CommonVertexFormat { get; private set; }

        public event EventHandler<FormatVertexEventArgs<TVertex>> FormatVertex;
        public event EventHandler<FormatEdgeEventArgs<TVertex, TEdge>> FormatEdge;

        public string Generate(IDotEngine dot, string outputFileName)
        {
            var ids = new Dictionary<TVertex, int>();
            var text = new StringBuilder("digraph G {\n");
            if (GraphFormat.IsConcentrated)
                text.Append("concentrated=true;\n");
            text.AppendFormat("node [{0}];\n", CommonVertexFormat);
            foreach (var vertex in graph.Vertices)
            {
                ids.Add(vertex, ids.Count);
                var args = new FormatVertexEventArgs<TVertex> { Vertex = vertex, VertexFormatter = new GraphvizVertex() };
                if (FormatVertex != null)
                    FormatVertex(this, args);
                text.AppendFormat("{0} [{1}];\n", ids[vertex], args.VertexFormatter);
            }
            foreach (var edge in graph.Edges)
            {
                var args = new FormatEdgeEventArgs<TVertex, TEdge> { Edge = edge, EdgeFormatter = new GraphvizEdge() };
                if (FormatEdge != null)
                    FormatEdge(this, args);
                text.AppendFormat("{0} -> {1} [{2}];\n", ids[edge.Source], ids[edge.Target], args.EdgeFormatter);
            }
            text.Append("}\n");
            // The image type is always Png here; QuickGraph's algorithm passes its ImageType
            // property, which this stub lacks.
            return dot.Run(GraphvizImageType.Png, text.ToString(), outputFileName);
        }
    }
}
