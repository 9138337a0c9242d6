/*
 * Reads a workflow's XAML definition and extracts the components it touches as VertexProperty
 * items tied to a parent vertex. XamlRetrieve checks that the vertex is a workflow with a
 * non-empty xaml property. It parses that text and runs an XPath query using the prefixes
 * registered in the static constructor, passing each match to a builder delegate. The three public
 * methods supply the query and builder for entity field updates, state changes and custom activity
 * references. Each call creates new parent vertex instances, so merging equal ones is left to the
 * graph code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace CrmWorkflowDependencies.Dependencies
{
  public static class XamlExtensions
  {
    static XmlNamespaceManager namespaceManager;

    static XamlExtensions()
    {
      namespaceManager = new XmlNamespaceManager(new NameTable());
      namespaceManager.AddNamespace("mxswa", "clr-namespace:Microsoft.Xrm.Sdk.Workflow.Activities;assembly=Microsoft.Xrm.Sdk.Workflow, Version=5.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
      namespaceManager.AddNamespace("mxs", "clr-namespace:Microsoft.Xrm.Sdk;assembly=Microsoft.Xrm.Sdk, Version=5.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
    }

    /// <summary>
    /// Returns one item per matched element, in document order, or an empty array when nothing
    /// matches; any failed check throws, and malformed XML makes the parse throw.
    /// </summary>
    static VertexProperty[] XamlRetrieve(this Vertex workflow, string xpath, BuidVertex buildVertexFunc)
    {
      var buildvertexes = new List<VertexProperty>();

      DependenciesException.ThrowIf(workflow.Type != componenttype.Workflow, "XamlRetrieve vertext must be a workflow, but {0}", workflow.Type);
      DependenciesException.ThrowIf(!workflow.Properties.ContainsKey("xaml"), "in the workflow must be a 'xaml' field");

      var xaml = (string)workflow.Properties["xaml"];
      DependenciesException.ThrowIf(string.IsNullOrEmpty(xaml), "xaml is null");

      var doc = XDocument.Parse(xaml);

      foreach (var e in doc.XPathSelectElements(xpath, namespaceManager))
      {
        buildvertexes.Add(buildVertexFunc(e));
      }

      return buildvertexes.ToArray();
    }

    delegate VertexProperty BuidVertex(XElement e);

    public static VertexProperty[] XamlRetrieveSetEntityProperty(this Vertex workflow)
    {
      // The XPath already requires both attributes, so the checks below only reject empty values.
      return workflow.XamlRetrieve("//mxswa:SetEntityProperty[@Attribute and @EntityName]", e =>
      {
        var attr = e.Attribute(XName.Get("Attribute"));
        DependenciesException.ThrowIf(attr == null, "Attribute in {0}", e.Name);
        DependenciesException.ThrowIf(string.IsNullOrEmpty(attr.Value), "attr.Value is empty");
        var etn = e.Attribute(XName.Get("EntityName"));
        DependenciesException.ThrowIf(etn == null, "in {0} must be EntityName attribute", e.Name);
        DependenciesException.ThrowIf(string.IsNullOrEmpty(etn.Value), "etn.Value is empty");

        var buildVertex = new VertexProperty(new Vertex(etn.Value) { Type = componenttype.Entity }, attr.Value);

        // The constructor set Type to Attribute, so it is overwritten here.
        buildVertex.Type = componenttype.ManagedProperty;
        return buildVertex;
      });
    }

    public static VertexProperty[] XamlRetrieveSetState(this Vertex workflow)
    {
      return workflow.XamlRetrieve("//mxswa:SetState[@EntityName]", e =>
      {
        var entityname = e.Attribute(XName.Get("EntityName"));
        DependenciesException.ThrowIf(entityname == null, "in {0} must be EntityName attribute", e.Name);
        DependenciesException.ThrowIf(string.IsNullOrEmpty(entityname.Value), "etn.Value is empty");

        // Only the first OptionSetValue with a Value beneath the status child is used, and its
        // text becomes the alias of the picklist value vertex.
        var plvalue = e.XPathSelectElement("mxswa:SetState.Status//mxs:OptionSetValue[@Value]", namespaceManager);
        DependenciesException.ThrowIf(plvalue == null, "mxswa:SetState.Status//mxs:OptionSetValue[@Value] must be found");
        var plvalueAttr = plvalue.Attribute(XName.Get("Value"));
        DependenciesException.ThrowIf(plvalueAttr == null, "value not found");

        DependenciesException.ThrowIf(string.IsNullOrEmpty(plvalueAttr.Value), "value is empty");
        var buildvertex = new Vertex(entityname.Value) { Type = componenttype.Entity };
        return new VertexProperty(buildvertex, plvalueAttr.Value) { Type = componenttype.AttributePicklistValue };
      });
    }

    public static VertexProperty[] XamlRetrieveNonMicrosoftAssemblyQN(this Vertex workflow)
    {
      return workflow.XamlRetrieve("//mxswa:ActivityReference[not(starts-with(@AssemblyQualifiedName, 'Microsoft'))]", e =>
      {
        var attr = e.Attribute(XName.Get("AssemblyQualifiedName"));
        DependenciesException.ThrowIf(attr == null, "AssemblyQualifiedName is null");
        DependenciesException.ThrowIf(string.IsNullOrEmpty(attr.Value), "AssemblyQualifiedName value is empty");
        DependenciesException.ThrowIf(!attr.Value.Contains(','), "AssemblyQualifiedName must contains a ',' characters");

        // Splitting on comma plus space turns My.Type, MyAssembly, Version=... into type My.Type
        // and assembly MyAssembly; commas with no following space leave one part and fail the
        // length check.
        var qualifiedNameParts = attr.Value.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

        DependenciesException.ThrowIf(qualifiedNameParts.Length < 2, "AssemblyQualifiedName");
        var typename = qualifiedNameParts[0];
        var assemblyname = qualifiedNameParts[1];
        var assemblyVertex = new Vertex(assemblyname) { Type = componenttype.PluginAssembly };

        return new VertexProperty(assemblyVertex, typename){Type = componenttype.PluginType};
      });
    }
  }
}
