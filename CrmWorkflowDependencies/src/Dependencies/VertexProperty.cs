/*
 * A vertex that belongs to a parent vertex, such as an attribute of an entity. It starts typed as
 * Attribute, and it equals another only when both are VertexProperty instances that pass the base
 * comparison and have non-null, equal parents.
 */
using System;

namespace CrmWorkflowDependencies.Dependencies
{
  public class VertexProperty : Vertex
  {
    Vertex _parent;
    public Vertex Parent
    {
      get { return _parent; }
      set { _parent = value; }
    }

    public VertexProperty(Vertex parent, Object alias, string label = null) : base(alias.ToString(), label)
    {
      Parent = parent;
      this.Type = componenttype.Attribute;
    }

    public override bool Equals(object obj)
    {
      var vp = obj as VertexProperty;
      return base.Equals(obj)
             && (obj is VertexProperty)
             && vp.Parent != null
             && this.Parent != null
             && vp.Parent.Equals(this.Parent);
    }
  }
}
