// Stand-in for QuickGraph.Graphviz.Dot: the formats that GraphvizAlgorithm writes as DOT attributes;
// an attribute left unset is not written.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuickGraph.Graphviz.Dot
{
    public enum GraphvizImageType { Png }
    /// <summary>
    /// Only three shapes exist here; QuickGraph's enumeration lists the full set of Graphviz
    /// shapes, such as Box and Ellipse.
    /// </summary>
    public enum GraphvizVertexShape { Record, Plaintext, Rectangle }
    public enum GraphvizVertexStyle { Filled }
    public enum GraphvizEdgeStyle { Dashed }
    public enum GraphvizEdgeDirection { Back }

    public struct GraphvizColor
    {
        public GraphvizColor(byte a, byte r, byte g, byte b) : this()
        {
            A = a; R = r; G = g; B = b;
        }

        public byte A { get; private set; }
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B);
        }
    }

    public class GraphvizFont
    {
        public GraphvizFont(string name, float sizeInPoints)
        {
            Name = name;
            SizeInPoints = sizeInPoints;
        }

        public string Name { get; private set; }
        public float SizeInPoints { get; private set; }
    }

    public class GraphvizGraph
    {
        public bool IsConcentrated { get; set; }
    }

    public class GraphvizVertex
    {
        public string Label { get; set; }
        public GraphvizVertexShape? Shape { get; set; }
        public GraphvizColor? FillColor { get; set; }
        public GraphvizVertexStyle? Style { get; set; }
        public GraphvizFont Font { get; set; }

        public override string ToString()
        {
            return DotAttributes.Write(Font, "label", Label, "shape", Shape, "fillcolor", FillColor, "style", Style);
        }
    }

    public class GraphvizEdge
    {
        public int? MinLength { get; set; }
        public GraphvizFont Font { get; set; }
        public GraphvizEdgeStyle? Style { get; set; }
        public double? Weight { get; set; }
        public GraphvizEdgeDirection? Dir { get; set; }
        public string TailPort { get; set; }
        public string HeadPort { get; set; }
        /// <summary>
        /// The stub's edge format has only these eight settings; QuickGraph's class has more, such
        /// as a Label.
        /// </summary>
        public GraphvizColor? StrokeGraphvizColor { get; set; }

        public override string ToString()
        {
            return DotAttributes.Write(Font, "minlen", MinLength, "style", Style, "weight", Weight, "dir", Dir,
                "tailport", TailPort, "headport", HeadPort, "color", StrokeGraphvizColor);
        }
    }

    static class DotAttributes
    {
        /// <summary>
        /// Writes the set pairs of names and values as "name=value, ...": text and colours quoted,
        /// enumeration values in lower case, numbers in the invariant culture.
        /// </summary>
        public static string Write(GraphvizFont font, params object[] namesAndValues)
        {
            var attributes = new List<string>();
            if (font != null)
                namesAndValues = namesAndValues.Concat(new object[] { "fontname", font.Name, "fontsize", font.SizeInPoints }).ToArray();
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                var value = namesAndValues[i + 1];
                if (value == null)
                    continue;
                string text;
                if (value is string || value is GraphvizColor)
                    text = "\"" + value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                else if (value is System.Enum)
                    text = value.ToString().ToLowerInvariant();
                else
                    text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
                attributes.Add(namesAndValues[i] + "=" + text);
            }
            return string.Join(", ", attributes);
        }
    }
}
