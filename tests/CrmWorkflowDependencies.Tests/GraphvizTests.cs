/*
 * Checks that SaveGraphiz writes a DOT file whose nodes and edges carry the expected attributes. A
 * graph of two workflows, an entity and one of its attributes is built with three kinds of edge,
 * saved in the test's base directory, read back as text and searched for fragments.
 */
using System;
using System.IO;
using CrmWorkflowDependencies.Dependencies;
using QuickGraph;
using Xunit;

namespace CrmWorkflowDependencies.Tests
{
    public class GraphvizTests
    {
        [Fact]
        public void GraphIsSavedAsDot()
        {
            var order = new Vertex(Guid.NewGuid(), "Order created") { Type = componenttype.Workflow };
            var approve = new Vertex(Guid.NewGuid(), "Approve order") { Type = componenttype.Workflow };
            var entity = new Vertex("salesorder", "Order") { Type = componenttype.Entity };
            var attribute = new VertexProperty(entity, "description", "Description");
            var graph = new BidirectionalGraph<Vertex, Edge<Vertex>>();
            // The DOT node numbers follow this insertion order (order 0, approve 1, entity 2,
            // attribute 3), and every assertion below depends on it.
            graph.AddVertexRange(new[] { order, approve, entity, attribute });
            graph.AddEdge(new MyEdge(order, "wf", entity, "etn"));
            graph.AddEdge(new MyEdge(attribute, "triggeronupdateattributelist", order));
            graph.AddEdge(new Edge<Vertex>(order, approve));
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "graph.dot");

            graph.SaveGraphiz(file);

            var dot = File.ReadAllText(file);
            Assert.Contains("concentrate=true;", dot);
            Assert.Contains("0 [label=\"Order created\", shape=rectangle, fillcolor=\"#C8D2E6\", style=filled];", dot);
            Assert.Contains("2 [label=\"Order\"];", dot);
            Assert.Contains("3 [label=\"Description\", shape=plaintext];", dot);
            Assert.Contains("0 -> 2 [weight=0.5, tailport=\"wf\", headport=\"etn\"];", dot);
            // A regex is used because the test does not fix the minlen number, only that it is
            // digits.
            Assert.Matches("3 -> 0 \\[minlen=\\d+, style=dashed, weight=0.5, dir=back, fontname=\"Arial\", fontsize=8\\];", dot);
            // A plain Edge with no ports still gets a colour, unlike the MyEdge lines above.
            Assert.Contains("0 -> 1 [color=\"#CD191E\"];", dot);
        }
    }
}
