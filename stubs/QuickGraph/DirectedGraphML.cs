// Stand-in for QuickGraph.Serialization's DGML writer: the DGML document, one node per vertex and
// one link per edge, written through XmlSerializer; each ...Specified flag decides whether its value
// is written.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using QuickGraph.Serialization.DirectedGraphML;

namespace QuickGraph.Serialization
{
    public static class DirectedGraphMLExtensions
    {
        /// <summary>
        /// DGML names a link by its ends, so the edge identities are not written.
        /// </summary>
        public static DirectedGraph ToDirectedGraphML<TVertex, TEdge>(this IVertexAndEdgeListGraph<TVertex, TEdge> graph,
            Func<TVertex, string> vertexIdentities, Func<TEdge, string> edgeIdentities,
            Action<TVertex, DirectedGraphNode> formatNode, Action<TEdge, DirectedGraphLink> formatLink)
            where TEdge : QuikGraph.IEdge<TVertex>
        {
            return new DirectedGraph
            {
                Nodes = graph.Vertices.Select(v =>
                {
                    var node = new DirectedGraphNode { Id = vertexIdentities(v) };
                    formatNode(v, node);
                    return node;
                }).ToArray(),
                Links = graph.Edges.Select(e =>
                {
                    var link = new DirectedGraphLink { Source = vertexIdentities(e.Source), Target = vertexIdentities(e.Target) };
                    formatLink(e, link);
                    return link;
                }).ToArray()
            };
        }
    }
}

namespace QuickGraph.Serialization.DirectedGraphML
{
    public enum ClrBoolean { False, True }
    /// <summary>
    /// Each enumeration here offers a single value, while the DGML schema that QuickGraph's
    /// enumerations follow also allows Expanded for Group and further values for the alignments.
    /// </summary>
    public enum GroupEnum { Collapsed }
    public enum VerticalAlignmentEnum { Top }
    public enum HorizontalAlignmentEnum { Left }

    public class DirectedGraph
    {
        [XmlArrayItem("Node")] public DirectedGraphNode[] Nodes { get; set; }
        [XmlArrayItem("Link")] public DirectedGraphLink[] Links { get; set; }
        [XmlArrayItem("Category")] public DirectedGraphCategory[] Categories { get; set; }
        [XmlArrayItem("Property")] public DirectedGraphProperty[] Properties { get; set; }

        public void WriteXml(string fileName)
        {
            using (var writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                new XmlSerializer(typeof(DirectedGraph), "http://schemas.microsoft.com/vs/2009/dgml").Serialize(writer, this);
            }
        }
    }

    public class DirectedGraphNode
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute("Category")] public string Category1 { get; set; }
        [XmlAttribute] public GroupEnum Group { get; set; }
        [XmlIgnore] public bool GroupSpecified { get; set; }
        [XmlAttribute] public string Reference { get; set; }
    }

    public class DirectedGraphLink
    {
        [XmlAttribute] public string Source { get; set; }
        [XmlAttribute] public string Target { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute("Category")] public string Category1 { get; set; }
        [XmlAttribute] public ClrBoolean AttractConsumers { get; set; }
        [XmlIgnore] public bool AttractConsumersSpecified { get; set; }
    }

    public class DirectedGraphCategory
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute] public string Background { get; set; }
        [XmlAttribute] public string Stroke { get; set; }
        [XmlAttribute] public string StrokeDashArray { get; set; }
        [XmlAttribute] public VerticalAlignmentEnum VerticalAlignment { get; set; }
        [XmlIgnore] public bool VerticalAlignmentSpecified { get; set; }
        [XmlAttribute] public HorizontalAlignmentEnum HorizontalAlignment { get; set; }
        [XmlIgnore] public bool HorizontalAlignmentSpecified { get; set; }
        [XmlAttribute] public double FontSize { get; set; }
        [XmlIgnore] public bool FontSizeSpecified { get; set; }
        [XmlAttribute] public string Details { get; set; }
    }

    public class DirectedGraphProperty
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string Label { get; set; }
        [XmlAttribute] public string DataType { get; set; }
        [XmlAttribute] public ClrBoolean IsReference { get; set; }
        [XmlIgnore] public bool IsReferenceSpecified { get; set; }
        [XmlAttribute] public string ReferenceTemplate { get; set; }
    }
}
