/*
 * Writes a dependency graph of Vertex nodes to a Graphviz dot file. Styling is chosen per vertex
 * and per edge as QuickGraph's GraphvizAlgorithm raises its format events during Generate.
 */
using System;
using System.Linq;
using CrmWorkflowDependencies.Dependencies;
using QuickGraph;
using QuickGraph.Graphviz;
using QuickGraph.Graphviz.Dot;

namespace CrmWorkflowDependencies.Dependencies
{
	public static class GraphExtensions
	{
		public static void SaveGraphiz(this IEdgeListGraph<Vertex, Edge<Vertex>> graph, string graphname)
		{
			// Each save starts the minimum lengths at 1 again.
			var propertyEdgeLength = 1;
			var fInfo = new System.IO.FileInfo(graphname);
			if (fInfo.Exists) fInfo.Delete();
			var gv = new GraphvizAlgorithm<Vertex, Edge<Vertex>>(graph);
			gv.GraphFormat.IsConcentrated = true;
			gv.CommonVertexFormat.Shape = GraphvizVertexShape.Record;
			gv.CommonVertexFormat.Font = new GraphvizFont("Arial", 9f);
			gv.FormatVertex += (s, e) =>
			{
				e.VertexFormatter.Label = e.Vertex.Label.Replace("-", "_").Replace("\"", "\'");
				if (e.Vertex is VertexProperty) {
					e.VertexFormatter.Shape = GraphvizVertexShape.Plaintext;
				}
				// The workflow check runs after the property check, so a VertexProperty typed
				// Workflow ends up a filled rectangle rather than plaintext.
				if (e.Vertex.Type == componenttype.Workflow) {
					e.VertexFormatter.FillColor = MyColor.LightBlue1;
					e.VertexFormatter.Style = GraphvizVertexStyle.Filled;
					e.VertexFormatter.Shape = GraphvizVertexShape.Rectangle;
				}
			};
			gv.FormatEdge += (s, e) =>
			{
				if (e.Edge.Source is VertexProperty || e.Edge.Target is VertexProperty) {
					// делаем большую длину ребра для
					// свойств атрибутов, чтобы
					// они подходили с разных сторон
					// и не совпадали
					e.EdgeFormatter.MinLength = propertyEdgeLength++;
					e.EdgeFormatter.Font = new GraphvizFont("Arial", 8f);
					e.EdgeFormatter.Style = GraphvizEdgeStyle.Dashed;
					e.EdgeFormatter.Weight = 0.5;
					e.EdgeFormatter.Dir = GraphvizEdgeDirection.Back;
				}
				// A MyEdge that also touches a VertexProperty keeps the dashed style set above,
				// and both branches give weight 0.5. Ports are set only when non-empty, so an edge
				// without ports attaches to the whole node.
				if (e.Edge is MyEdge) {
					// for same types (workflow-workflow; entity-entity) make smaller Weight
					e.EdgeFormatter.Weight = 0.5;
					var me = (MyEdge) e.Edge;
					if (!string.IsNullOrEmpty(me.PortFrom)) {
						e.EdgeFormatter.TailPort = me.PortFrom;
					}
					if (!string.IsNullOrEmpty(me.PortTo)) {
						e.EdgeFormatter.HeadPort = me.PortTo;
					}
				}
				// highlight watflow-workflow edges
				if (e.Edge.Source.Type == componenttype.Workflow && e.Edge.Target.Type == componenttype.Workflow) {
					e.EdgeFormatter.StrokeGraphvizColor = MyColor.Red1;
				}
			};
			gv.Generate(new FileDotEngine(), graphname);
		}

		private static string ToUnicodeValue(this char c)
		{
			// Gives an HTML numeric character reference, for example 'A' becomes "&#65;".
			return "&#" + ((int) c) + ";";
		}

		/// <summary>
		/// Concatenates the character references, so "AB" becomes "&amp;#65;&amp;#66;".
		/// </summary>
		private static string ToUnicodeValue(this string s)
		{
			return string.Join("", s.Select(c => c.ToUnicodeValue()).ToArray());
		}
	}
}
