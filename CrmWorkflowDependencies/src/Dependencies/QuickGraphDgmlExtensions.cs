/*
 * Turns a dependency graph into a DGML document and writes it to a file. It also defines a vertex
 * whose label is a Graphviz record built from named ports. AddOrFind lets callers merge vertices
 * that compare equal, so repeated finds of the same component share one node. ExportDgml gives
 * QuickGraph callbacks that name each node, leave links without an id, and style nodes and links
 * by component type. It then attaches a reference property and a category table whose ids match
 * the category strings those callbacks produce.
 */
using QuickGraph;
using QuickGraph.Graphviz.Dot;
using QuickGraph.Serialization;
using QuickGraph.Serialization.DirectedGraphML;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrmWorkflowDependencies.Dependencies
{
  public static class DgmlExtensions
  {
    /// <summary>
    /// Returns the first existing vertex for which Equals with the new one holds, otherwise adds
    /// the new one and returns it. The lookup scans all vertices, and callers should keep the
    /// returned instance rather than their argument.
    /// </summary>
    public static Vertex AddOrFind(this BidirectionalGraph<Vertex, Edge<Vertex>> graph, Vertex newvertex)
    {
      var vertex = graph.Vertices.FirstOrDefault(v => v.Equals(newvertex));
      if (!ReferenceEquals(vertex, null))
        return vertex;

      graph.AddVertex(newvertex);
      return newvertex;
    }

    public static void ExportDgml(this IVertexAndEdgeListGraph<Vertex, Edge<Vertex>> graph, string graphname)
    {
      var doc = graph.ToDirectedGraphML(
         v =>
         {
           // A property's node id joins the parent alias and its own alias, so attribute name
           // under entity account becomes account.name, and one without a parent becomes .name;
           // same-named properties of different parents stay apart.
           if (v is VertexProperty)
           {
             var parent = ((VertexProperty)v).Parent;
             return (parent == null ? "" : parent.Alias) + "." + v.Alias;
           }
           else
           {
             return v.Alias;
           }
         },
         e => null,
         (v, dgn) =>
         {
           dgn.Label = v.Label;
           dgn.Category1 = v.Type.ToString();

           // An entity, or any vertex that some VertexProperty in the graph names as its parent,
           // becomes a collapsed group; this check scans every vertex for each node.
           if (v.Type == componenttype.Entity || graph.Vertices.Where(gv => gv is VertexProperty).OfType<VertexProperty>().Count(gvp => gvp.Parent == v) > 0)
           {
             dgn.Group = QuickGraph.Serialization.DirectedGraphML.GroupEnum.Collapsed;
             dgn.GroupSpecified = true;
           }

           dgn.Reference = v.Url;
           // When no Url is set, only workflows get a fallback reference built from their ID.
           if (string.IsNullOrEmpty(v.Url))
           {
             if (v.Type == componenttype.Workflow)
             {
               dgn.Reference = string.Format(@"http://crm.example/sampleorg/sfa/workflow/edit.aspx?id={0}", v.ID);
             }
           }
         }, (e, dgl) =>
         {
           var cat = e as CategoryEdge;
           if (cat != null)
           {
             dgl.Category1 = cat.Category;
           }
           else
           {
             // Without a CategoryEdge the category is the two enum names joined, such as Workflow
             // -> Workflow, the same text used as an id in the category table below.
             dgl.Category1 = e.Source.Type + " -> " + e.Target.Type;
           }

           var customedge = e as MyEdge;
           if (customedge != null)
           {
             if (!string.IsNullOrEmpty(customedge.Label))
             {
               dgl.Label = customedge.Label;
             }
           }

           if (e.Source.Type == componenttype.Workflow && e.Target.Type == componenttype.Workflow)
           {
             dgl.AttractConsumers = ClrBoolean.True;
             dgl.AttractConsumersSpecified = true;
           }

           if (e.Source.Type == componenttype.Attribute && e.Target.Type == componenttype.AttributePicklistValue)
           {
             dgl.AttractConsumers = ClrBoolean.True;
             dgl.AttractConsumersSpecified = true;
           }
         });

      doc.Properties = new DirectedGraphProperty[] { 
        new DirectedGraphProperty
      {
        Id = "WorkflowID",
        IsReference = ClrBoolean.True,
        IsReferenceSpecified = true,
        Label = "URL формы",
        DataType = "System.String",
        ReferenceTemplate = @"http://crm.example/sampleorg/sfa/workflow/edit.aspx?id={0}"
      }};

      // Ids use the same enum ToString and arrow format as the node and link categories above, so
      // these colours and labels attach to them.
      doc.Categories = new DirectedGraphCategory[]{
         new DirectedGraphCategory{   	Id = componenttype.Workflow + " -> "+ componenttype.AttributePicklistValue,	Background = "#FFFF7F7F",	Stroke = "#FFFF7F7F",		  StrokeDashArray = "10,0"},
      new DirectedGraphCategory{Id = componenttype.Workflow + " -> "+ componenttype.Workflow,	Background = "#FFFF7F7F",	Stroke = "#FFFF7F7F",		  StrokeDashArray = "10,0"},
      new DirectedGraphCategory{Id = componenttype.Workflow.ToString(),	Background = "#FFFF7F7F",	Label = "Бизнес-процесс",	VerticalAlignment = VerticalAlignmentEnum.Top,	VerticalAlignmentSpecified = true,	HorizontalAlignment = HorizontalAlignmentEnum.Left,	HorizontalAlignmentSpecified = true},
      new DirectedGraphCategory{Id = (componenttype.Entity).ToString() ,   	Background = "#758CFF",		Label = "Сущность",	},
      new DirectedGraphCategory{	Id = (componenttype.Attribute).ToString() ,	Background = "#FFFF8E",	Label = "Атрибут",FontSizeSpecified = true,FontSize = 8d,	Details = "test details"},
      new DirectedGraphCategory{Id = componenttype.EntityRelationship.ToString(),	Background = "#ADFFE7",	Label = "Отношение"},
      new DirectedGraphCategory{	Id = componenttype.ManagedProperty.ToString() ,	Background = "#C6FFD4",	Label = "Свойство"},
      new DirectedGraphCategory{	Id = componenttype.AttributePicklistValue.ToString() ,	Background = "#C6FFD4",	Label = "Значение пиклиста"}
      };

      doc.WriteXml(graphname);
    }
  }

  class HashtableVertex : Vertex
  {
    public Dictionary<string, string> Components = new Dictionary<string, string>();

    public override string Label
    {
      get
      {
        // One component shows its value alone; otherwise the label is a record with one port per
        // entry, so alias a plus AddComponent("p", "x") gives { <a> a| <p> x }.
        if (Components.Count == 1)
          return Components.First().Value;
        return string.Format("{{ {0} }}", string.Join("| ", Components.Select(c => string.Format("<{0}> {1}", c.Key, c.Value)).ToArray()));
      }
    }

    public void AddComponent(string port, string value)
    {
      // A port already present keeps its first value.
      if (!Components.ContainsKey(port))
        Components.Add(port, value);
    }

    public HashtableVertex(string alias)
      : base(alias)
    {
      Components.Add(alias, alias);
    }
  }
}
