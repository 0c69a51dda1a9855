/*
 * Builds one data object that carries a list of snapshots for drag-and-drop or the clipboard.
 * GetReferenceListDraggableData walks the snapshots once and writes each one into three parallel
 * outputs: a plain-text builder, a WPF FlowDocument and an HTML string. When the caller passes
 * Default, GetDisplayStyle picks the style for each snapshot. After the loop, the method either
 * writes a PNG or text file into a fresh temp subfolder and offers it as a file drop, or stores a
 * bitmap, or stores RTF, Unicode text and HTML on the object. ConvertFlowDocumentToRtf and
 * AddScreenshot serve the rich-text path.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using Flashback.Common;
using Flashback.Entities.Core.Textual;
using Flashback.UI.CommonViewModels;
using DataObject = System.Windows.Forms.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;

namespace Flashback.UI {
  public class DataLinker : IDataLinker {
    /// <summary>
    /// Supplies RuntimeTempFolder, the root under which file output is written.
    /// </summary>
    private readonly IConfigurationManager configurationManager;

    public DataLinker(IConfigurationManager configurationManager) {
      Contract.Requires(configurationManager != null);
      this.configurationManager = configurationManager;
    }

    public DataObject GetReferenceListDraggableData(
      string insertionId, ReferenceDisplayStyle displayStyle,
      bool newLineSeparator,
      bool outputAsFile,
      params SnapshotViewModel[] snapshots) {
      // At least one snapshot is required, because the file name, the Screenshot branch and the
      // RTF conversion all read the first snapshot or block.
      Contract.Requires(snapshots.Length > 0);
      var clipboardData = new DataObject();
      // The view models are stored under the app's own format on every path, so an in-app drop
      // target can read them directly.
      clipboardData.SetData(ClipboardDataFormats.SnapshotList, snapshots);

      var plainTextBuilder = new StringBuilder();

      var richDocument = new FlowDocument();

      var htmlBuilder = new StringBuilder();
      // The writer fills htmlBuilder, which is still read after the writer is disposed further
      // down.
      var htmlWriter = new HtmlTextWriter(new StringWriter(htmlBuilder));

      htmlWriter.RenderBeginTag(HtmlTextWriterTag.Html);
      htmlWriter.RenderBeginTag(HtmlTextWriterTag.Body);

      foreach (var snapshot in snapshots) {
        richDocument.FontFamily = new FontFamily("Calibri");
        richDocument.TextAlignment = TextAlignment.Left;
        var paragraph = new Paragraph();
        paragraph.KeepWithNext = true;
        paragraph.KeepTogether = true;
        richDocument.Blocks.Add(paragraph);

        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

        // Counts the pieces written for this snapshot: one per selection line, one for a
        // screenshot and one for the title. The check after the style sections uses it.
        var blocks = 0;
        // For example, Default with a snapshot that has a URL resolves to Title|Selection.
        var displayStyleForSnapshot =
          displayStyle == ReferenceDisplayStyle.Default
            ? GetDisplayStyle(snapshot)
            : displayStyle;
        var someTextWasTypedForSnapshot = false;
        if (displayStyleForSnapshot.HasFlag(ReferenceDisplayStyle.Selection)) {
          if (snapshot.HasTextSelection) {
            var selection = snapshot.SelectionText.Trim();
            plainTextBuilder.AppendLine(selection);

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Pre);
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries also drops blank lines, so
            // "a\r\n\r\nb" yields two lines and adds 2 to blocks.
            var lines = selection.Split(new[] {'\r', '\n'},
                                         StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0) {
              paragraph.ElementEnd.InsertTextInRun(lines.First());
              blocks++;
              foreach (var line in lines.Skip(1)) {
                paragraph.ElementEnd.InsertLineBreak();
                paragraph.ElementEnd.InsertTextInRun(line);
                blocks++;
              }

              // Ends the selection with either a line break or a space before any screenshot or
              // title.
              if (newLineSeparator) {
                paragraph.ElementEnd.InsertLineBreak();
              }
              else {
                paragraph.ElementEnd.InsertTextInRun(" ");
              }
              someTextWasTypedForSnapshot = true;
            }
            htmlWriter.WriteLineNoTabs(HttpUtility.HtmlEncode(selection.Trim()));
            htmlWriter.RenderEndTag();
          }
        }

        if (displayStyleForSnapshot.HasFlag(ReferenceDisplayStyle.Screenshot)) {
          if (snapshot.HasScreenshotImage) {
            AddScreenshot(paragraph, snapshot);
            paragraph.ElementEnd.InsertLineBreak();
            // A screenshot counts as content, so a following title gets the dash prefix.
            someTextWasTypedForSnapshot = true;
            blocks++;
          }
        }

        if (displayStyleForSnapshot.HasFlag(ReferenceDisplayStyle.Title)) {
          // Plain text uses two spaces before the dash, rich text uses an em space, and HTML gets
          // no dash.
          if (someTextWasTypedForSnapshot) {
            plainTextBuilder.Append("  — ");
            paragraph.Inlines.Add("\u2003— ");
          }

          var title = snapshot.Title ?? "unknown source";
          if (!snapshot.HasUrl) {
            paragraph.Inlines.Add(title);
            plainTextBuilder.Append(title);
            htmlWriter.WriteEncodedText(title);
          }
          else {
            var url = snapshot.Url;
            // The Uri constructor throws if the URL is not an absolute URI, which aborts the whole
            // call.
            paragraph.Inlines.Add(new Hyperlink(new Run(title)) {
              NavigateUri = new Uri(url)
            });
            // Plain text shows the link as "Title <url>".
            plainTextBuilder.AppendFormat("{0} <{1}>", title, url);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Href, url);
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.A);
            htmlWriter.WriteEncodedText(title);
            htmlWriter.RenderEndTag();
          }

          // Rich text gets a space, then either a line break or a second space. Plain text gets a
          // newline or one space.
          paragraph.Inlines.Add(" ");
          if (newLineSeparator) {
            paragraph.ElementEnd.InsertLineBreak();
            plainTextBuilder.AppendLine();
          }
          else {
            paragraph.Inlines.Add(" ");
            plainTextBuilder.Append(" ");
          }

          blocks++;
        }

        // Entries made of more than one piece get an extra break, which separates them visibly. A
        // title-only entry has blocks = 1 and gets none.
        if (blocks > 1) {
          richDocument.Blocks.LastBlock.ElementEnd.InsertLineBreak();
          plainTextBuilder.AppendLine();
        }
        htmlWriter.RenderEndTag();
      }

      // Closes body and html.
      htmlWriter.RenderEndTag();
      htmlWriter.RenderEndTag();
      htmlWriter.Dispose();

      string outputFilename = null;
      string outputFilenameWithExt = null;
      var firstSnapshot = snapshots.First();

      if (outputAsFile) {
        // The name comes only from the first snapshot: its title cut to 60 characters plus its
        // local creation time in "G" format. That format can contain path-invalid characters such
        // as ':', which MakeSafeFilename replaces with '-'.
        var filenameOnly = firstSnapshot.Title ?? "unknown source";
        filenameOnly = filenameOnly.Substring(0,
                                              Math.Min(60, filenameOnly.Length))
                       + firstSnapshot.Created.ToLocalTime().ToString("G");
        filenameOnly = PathUtils.MakeSafeFilename(filenameOnly, '-');

        // A new GUID folder per call keeps identical file names from repeated drags from
        // colliding.
        var outputFolder = Path.Combine(
          configurationManager.RuntimeTempFolder, Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(outputFolder);
        outputFilename = Path.Combine(outputFolder, filenameOnly);
      }

      // Compares the caller's style exactly, not the per-snapshot style. Only an explicit
      // Screenshot, not Default or combined flags, takes this branch, and it uses only the first
      // snapshot's image.
      if (displayStyle == ReferenceDisplayStyle.Screenshot) {
        var bitmap = firstSnapshot.GetScreenshotWithOverlayBitmap();

        if (outputAsFile) {
          outputFilenameWithExt = outputFilename + ".png";

          bitmap.Save(outputFilenameWithExt, System.Drawing.Imaging.ImageFormat.Png);
        }
        else {
          clipboardData.SetData(System.Windows.Forms.DataFormats.Bitmap, true,
                                bitmap);
        }
      }
      else if (outputAsFile) {
        outputFilenameWithExt = outputFilename + ".txt";
        File.WriteAllText(outputFilenameWithExt, plainTextBuilder.ToString());
      }
      else {
        // Without file output, the object carries RTF, Unicode text and HTML, letting each target
        // pick its richest format.
        var rtf = ConvertFlowDocumentToRtf(richDocument);
        clipboardData.SetData(System.Windows.Forms.DataFormats.Rtf, rtf);
        clipboardData.SetData(System.Windows.Forms.DataFormats.UnicodeText,
                              plainTextBuilder.ToString());
        var html = ClipboardHelper.GetHtmlDataString(htmlBuilder.ToString());
        clipboardData.SetData(System.Windows.Forms.DataFormats.Html, html);
      }

      if (outputAsFile) {
        // The drop list holds the single file written above.
        var files = new StringCollection();
        files.Add(outputFilenameWithExt);
        clipboardData.SetFileDropList(files);

        // This asks the shell to move the temporary file rather than copy it; the shell reads the
        // effect as a 4-byte value.
        clipboardData.SetData("Preferred DropEffect",
                                  new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Move)));
      }
      return clipboardData;
    }

    /// <summary>
    /// Title and Selection are always set. Screenshot is added only when a snapshot has neither URL
    /// nor selection, and Selection then writes nothing because HasTextSelection is false.
    /// </summary>
    private ReferenceDisplayStyle GetDisplayStyle(SnapshotViewModel snapshot) {
      var displayStyle = ReferenceDisplayStyle.Title |
                         ReferenceDisplayStyle.Selection;
      if (!snapshot.HasUrl && !snapshot.HasTextSelection)
        displayStyle |= ReferenceDisplayStyle.Screenshot;
      return displayStyle;
    }

    private static void AddScreenshot(Paragraph paragraph, SnapshotViewModel snapshot) {
      var screenshot = snapshot.GetScreenshotWithOverlaySource();
      var image = new System.Windows.Controls.Image();
      image.Source = screenshot;
      // Uniform scaling keeps the screenshot's aspect ratio inside the paragraph.
      image.Stretch = Stretch.Uniform;

      paragraph.Inlines.Add(image);
    }

    /// <summary>
    /// Formats the snapshot id as 32 hex digits without dashes ("N") and the creation time in
    /// sortable "s" format, alongside the insertion id as a query value.
    /// </summary>
    private static Uri GetReferenceUri(string insertionId, SnapshotViewModel snapshot) {
      return new Uri(string.Format("http://references.example/r/[userId]/{0}?i={1}&d={2}",
                                   snapshot.SnapshotId.ToString("N"),
                                   insertionId,
                                   snapshot.Created.ToString("s")));
    }

    private static string ConvertFlowDocumentToRtf(FlowDocument document) {
      string rtf;
      // The range spans from the first block's start to the last block's end. The loop adds one
      // paragraph per snapshot, so both blocks exist.
      var textRange = new TextRange(document.Blocks.FirstBlock.ContentStart,
                                    document.Blocks.LastBlock.ContentEnd);
      using (var stream = new MemoryStream()) {
        textRange.Save(stream, System.Windows.DataFormats.Rtf);
        // Rewinding is required, otherwise ReadToEnd starts at the end of the stream and returns
        // an empty string.
        stream.Position = 0;
        rtf = new StreamReader(stream).ReadToEnd();
      }
      return rtf;
    }
  }
}
