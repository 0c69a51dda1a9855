/*
 * Replaces a locator on a Google host that carries a "url" query parameter with a locator for that
 * URL, keeping the original priority; any other locator passes through unchanged.
 */
namespace Flashback.Application.SnapshotTransforms;

using System.Collections.Generic;
using System.Web;
using Entities.DataContext;
using NLog;

public class SearchEngineUrlTransform : ISnapshotTransform
{
    public void Transform(SnapshotWithLinks snapshot)
    {
        snapshot.TransformLocators(this.TransformLocator);
    }

    protected IEnumerable<Locator> TransformLocator(Locator locator)
    {
        string[] parts = locator.Uri.Host.Split('.');
        if (parts.Length >= 2)
        {
            var query = HttpUtility.ParseQueryString(locator.Uri.Query);

            if (parts[parts.Length - 2].ToLower() == "google" && query["url"] != null)
            {
                yield return new Locator(query["url"], locator.Priority);
                yield break;
            }
        }

        yield return locator;
    }
}
