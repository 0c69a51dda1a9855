/*
 * A WPF graph layout control for snapshot view models joined by plain edges in a bidirectional
 * graph. It adds no members of its own.
 */
namespace Flashback.UI.Controls.DocumentSnapshotGraphViewer
{
    using System.Windows;

    using Flashback.UI.CommonViewModels;

    using GraphSharp.Controls;

    using QuikGraph;

    public class DocumentSnapshotGraphLayout
        : GraphLayout<SnapshotViewModel, Edge<SnapshotViewModel>, BidirectionalGraph<SnapshotViewModel, Edge<SnapshotViewModel>>>
    {
    }
}
