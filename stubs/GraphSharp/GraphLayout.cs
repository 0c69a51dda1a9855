// Replacement of the unserved GraphSharp library: GraphLayout<TVertex, TEdge, TGraph>, the base of Flashback's
// DocumentSnapshotGraphLayout, left empty: that class is used by no XAML and created by nothing (the topic graph is
// drawn by DotGraphViewModel), so this only lets it build.
namespace GraphSharp.Controls
{
    public class GraphLayout<TVertex, TEdge, TGraph>
    {
    }
}
