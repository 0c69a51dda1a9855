/*
 * Drops links whose two ends both point at the snapshot itself, comparing URIs case-insensitively
 * after cutting off any "#" fragment.
 */
namespace Flashback.Application.SnapshotTransforms;

using System.Collections.Generic;
using System.Linq;
using Entities.DataContext;

public class SelfLinkRemovalTransform : ISnapshotTransform
{
    public void Transform(SnapshotWithLinks snapshot)
    {
        var snapshotUris = new HashSet<string>(snapshot.Locators.Select(l => this.RemoveAnchor(l.UriText)), System.StringComparer.OrdinalIgnoreCase);
        // The empty string counts as the snapshot. A pure fragment link such as "#top" cuts down
        // to "" and so counts as an end on this page.
        snapshotUris.Add("");

        if (snapshot.Links != null)
        {
            snapshot.Links = snapshot.Links.Where(link => !snapshotUris.Contains(this.RemoveAnchor(link.SourceUriText)) || !snapshotUris.Contains(this.RemoveAnchor(link.TargetUriText))).ToList();
        }
    }

    private string RemoveAnchor(string uri)
    {
        if (uri.Contains("#"))
        {
            return uri.Split('#').First();
        }

        return uri;
    }
}
