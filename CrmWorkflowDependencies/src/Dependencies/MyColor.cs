/*
 * Defines four Graphviz colors, each built from alpha, red, green and blue bytes, as shared static
 * fields for styling graph output.
 */
using QuickGraph.Graphviz.Dot;

namespace CrmWorkflowDependencies.Dependencies
{
    public static class MyColor
    {
        public static GraphvizColor LightBlue1 = new GraphvizColor(1, 200, 210, 230);
        public static GraphvizColor LightYellow1 = new GraphvizColor(1, 255, 230, 165);
        public static GraphvizColor Red1 = new GraphvizColor(1, 205, 25, 30);
        public static GraphvizColor LightRed1 = new GraphvizColor(1, 245, 120, 125);
    }
}
