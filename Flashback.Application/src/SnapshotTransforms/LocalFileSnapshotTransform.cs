/*
 * Adds, for each absolute file locator, extra locators that write its path relative to an
 * environment variable, next to the unchanged original. The variables are read once, when the
 * transform is constructed. Each variable whose value is a folder prefix of the path yields one
 * extra locator, so overlapping variables give several.
 */
namespace Flashback.Application.SnapshotTransforms;

using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using Entities.DataContext;
using NLog;
using Flashback.Common;

public class LocalFileSnapshotTransform : ISnapshotTransform
{
    /// <summary>
    /// Variable name to value, taken once in the constructor; values that are empty or longer than
    /// 255 characters are left out.
    /// </summary>
    private readonly IDictionary<string, string> allVariables;

    public LocalFileSnapshotTransform()
    {
        this.allVariables = new Dictionary<string, string>();
        foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
            if (variable.Value != null)
            {
                var value = variable.Value.ToString();
                if (value.Length != 0 && value.Length <= 255)
                {
                    this.allVariables[variable.Key.ToString()] = value;
                }
            }
    }

    public void Transform(SnapshotWithLinks snapshot)
    {
        snapshot.TransformLocators(this.TransformLocator);
    }

    protected IEnumerable<Locator> TransformLocator(Locator locator)
    {
        // The original always comes first, so this transform only adds locators and never removes
        // one.
        yield return locator;

        // Relative and non-file URIs pass through with only the original.
        if (!locator.Uri.IsAbsoluteUri || !locator.Uri.IsFile) yield break;

        string path = locator.Uri.GetLocalPathWithEnvironmentVariablesExpanded();
        // Variables in the path are expanded and the path is normalised first, so the prefix test
        // compares full paths.
        path = Path.GetFullPath(path);

        foreach (var kvp in this.allVariables)
        {
            // The value must end at a folder boundary: C:\Program Files is not the start of
            // C:\Program Files (x86)\a.txt.
            if (path.StartsWith(kvp.Value, StringComparison.OrdinalIgnoreCase)
                && (path.Length == kvp.Value.Length || "\\/".IndexOf(path[kvp.Value.Length]) >= 0 || "\\/".IndexOf(kvp.Value[kvp.Value.Length - 1]) >= 0))
            {
                string p = Path.Combine("%" + kvp.Key + "%", path.Substring(kvp.Value.Length).TrimStart('\\', '/'));
                yield return new Locator("file:///" + p, 100);
            }
        }
    }
}
