/*
 * Acts as a Graphviz engine that renders nothing: it ignores the image type, rewrites the dot
 * text, writes it to the given file and returns that name.
 */
using System;
using QuickGraph;
using QuickGraph.Graphviz;
using QuickGraph.Graphviz.Dot;
using System.Text.RegularExpressions;
using System.IO;

namespace QuickGraph.Graphviz
{
  public sealed class FileDotEngine : IDotEngine
  {
    public string Run(GraphvizImageType imageType, string dot, string outputFileName)
    {
      FixDot(ref dot);

      File.WriteAllText(outputFileName, dot);
      return outputFileName;
    }

    public void FixDot(ref string dot)
    {
      // fix bug in ccomps -x format
      dot = Regex.Replace(dot,
          @"=(?<d1>\d+)\,(?<d2>\d+)",
          @"=""${d1}.${d2}""");
      // Graphviz reads the attribute as concentrate, so the longer spelling is renamed.
      dot = dot.Replace(
          "concentrated=true",
          "concentrate=true");
    }
  }
}
