/*
 * Renders the snapshot graph to a PNG by generating Graphviz dot text from the inherited Graph and
 * piping it through a bundled dot.exe, then exposes the result as a bitmap. The work runs on the
 * first read of GraphImage, and the result is kept so that later reads return the same image. Any
 * failure is logged and replaced by a warning image, which is cached too, so rendering is not
 * retried for this instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Disposables;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using QuikGraph;
using QuickGraph.Graphviz;
using QuickGraph.Graphviz.Dot;
using NLog;
using Point = System.Windows.Point;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using Flashback.Application;
using Flashback.Common;
using Flashback.Entities.DataContext;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Controls.DocumentSnapshotGraphViewer;
using Xceed.Wpf.Toolkit.Zoombox;

namespace Flashback.UI.Controls.DotGraphViewer
{
    public class DotGraphViewModel : SnapshotGraphViewModel
    {
        /// <summary>
        /// Resolved once, as lib\gv\dot.exe beside the executing assembly.
        /// </summary>
        private static readonly string DotPath;
        private static readonly Logger Log;
        private BitmapImage graphImage;

        static DotGraphViewModel()
        {
            Log = LogManager.GetCurrentClassLogger();
            DotPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "lib", "gv", "dot.exe");
        }
        public DotGraphViewModel(SnapshotGraph sourceGraph, ISpace space, Func<Snapshot, ISpace, SnapshotViewModel> snapshotViewModelFactory):base(sourceGraph, space, snapshotViewModelFactory)
        {
        }

        public BitmapImage GraphImage
        {
            get
            {
                if (graphImage == null)
                {
                    try
                    {
                        // Lays the graph out left to right with boxed vertices, and gives vertices
                        // and edges one shared stroke colour.
                        var graphviz = new GraphvizAlgorithm<SnapshotViewModel, TaggedEdge<SnapshotViewModel, LinkViewModel>>(Graph)
                        {
                            GraphFormat = {RankDirection = GraphvizRankDirection.LR},
                            CommonVertexFormat = {Shape = GraphvizVertexShape.Box, StrokeColor = new GraphvizColor(255, 0, 159, 239)},
                            CommonEdgeFormat = {StrokeGraphvizColor = new GraphvizColor(255, 0, 159, 239)}
                        };
                        graphviz.FormatVertex +=
                            delegate(object sender, FormatVertexEventArgs<SnapshotViewModel> args)
                            {
                                // Double quotes are stripped from titles before they become dot
                                // labels.
                                args.VertexFormatter.Label = args.Vertex.ShortTitle.Replace("\"", "");
                            };

                        var dot = graphviz.Generate();
                        dot = dot.Replace("#FFFFFFFF", "#009FEF");

                        // -Tpng makes dot read the graph from standard input and write PNG bytes
                        // to standard output, so both streams are redirected, and redirection
                        // requires shell execution to be off.
                        var startInfo = new ProcessStartInfo(DotPath, "-Tpng");
                        startInfo.RedirectStandardInput = true;
                        startInfo.RedirectStandardOutput = true;
                        startInfo.UseShellExecute = false;
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        startInfo.CreateNoWindow = true;
                        var proc = Process.Start(startInfo);
                        Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(t =>
                                                                      {
                                                                          if (!proc.HasExited)
                                                                              proc.Kill();
                        });
                        // Disposing the writer closes standard input, which marks the end of the
                        // dot text, and this must happen before the output is read; the encoding
                        // writes no byte order mark.
                        using (var writer = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false)))
                        {
                            writer.Write(dot);
                        }

                        var image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = proc.StandardOutput.BaseStream;
                        // OnLoad decodes the whole output stream during EndInit, so the image does
                        // not depend on the process stream afterwards.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();
                        // The image is kept only if dot exits within 15 seconds with code 0;
                        // separately, the timer above kills dot if it is still running 15 seconds
                        // after it starts.
                        if (!proc.WaitForExit(15000) || proc.ExitCode != 0)
                            throw new InvalidOperationException("Process exited with code: " + proc.ExitCode);
                        graphImage = image;
                    }
                    catch (Exception ex)
                    {
                        Log.WarnException("Failed to render graph", ex);
                        graphImage = new BitmapImage(new Uri("pack://application:,,,/Images/warning.png"));
                    }
                }
                return graphImage;
            }
        }
    }
}
