// Stand-in for QuickGraph's graph core: thin types over QuikGraph 2.5.0, which does the work.
namespace QuickGraph
{
    public class Edge<TVertex> : QuikGraph.Edge<TVertex>
    {
        public Edge(TVertex source, TVertex target) : base(source, target)
        {
        }
    }

    public interface IEdgeListGraph<TVertex, TEdge> : QuikGraph.IEdgeListGraph<TVertex, TEdge>
        where TEdge : QuikGraph.IEdge<TVertex>
    {
    }

    public interface IVertexAndEdgeListGraph<TVertex, TEdge> : IEdgeListGraph<TVertex, TEdge>, QuikGraph.IVertexAndEdgeListGraph<TVertex, TEdge>
        where TEdge : QuikGraph.IEdge<TVertex>
    {
    }

    /// <summary>
    /// Only the parameterless constructor exists here; QuickGraph's class also has constructors
    /// that take allowParallelEdges.
    /// </summary>
    public class BidirectionalGraph<TVertex, TEdge> : QuikGraph.BidirectionalGraph<TVertex, TEdge>, IVertexAndEdgeListGraph<TVertex, TEdge>
        where TEdge : QuikGraph.IEdge<TVertex>
    {
    }
}
