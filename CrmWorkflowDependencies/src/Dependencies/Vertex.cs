/*
 * Describes a graph node keyed by ID, Alias and componenttype, with free-form Properties; equality
 * compares those keys and the runtime type, and for VertexProperty nodes also their parents.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace CrmWorkflowDependencies.Dependencies
{
    public class Vertex
    {
        public string Url { get; set; }
        public bool Track { get; set; }
        public componenttype Type { get; set; }
        public Guid ID { get; set; }
        public string Alias { get; set; }

        public virtual string Label { get; set; }

        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        static int _hashcodecounter = 0;
        int _hashcode = _hashcodecounter++;

        /// <summary>
        /// A null or empty label falls back to the alias, e.g. Vertex("x") gets Label "x".
        /// </summary>
        public Vertex(string alias, string label = null)
        {
            this.Alias = alias;

            if (String.IsNullOrEmpty(label))
            {
                this.Label = alias;
            }
            else
            {
                this.Label = label;
            }
        }

        /// <summary>
        /// Alias becomes the Guid's string form, so two vertices built from the same Guid agree on
        /// both ID and Alias in Equals.
        /// </summary>
        public Vertex(Guid id, string label)
        {
            this.ID = id;
            this.Alias = id.ToString();
            this.Label = label;
        }
        public override bool Equals(object obj)
        {
            Vertex other = (Vertex)obj;
            // Requiring equal runtime types makes the cast of this to VertexProperty valid
            // whenever other is one.
            return this.ID == other.ID &&
                    this.Alias == other.Alias &&
                    other.GetType() == this.GetType() &&
                    this.Type == other.Type
                    && (
                        !(other is VertexProperty) ||
                        (
                            ((VertexProperty)other).Parent != null &&
                            ((VertexProperty)other).Parent.Equals(((VertexProperty)this).Parent)
                        )
                       );
        }
        /// <summary>
        /// Every vertex hashes to 0, so hashed collections rely on Equals alone to tell vertices
        /// apart.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }
}
