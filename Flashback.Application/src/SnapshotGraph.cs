/*
 * Builds a directed graph whose vertices are snapshots and whose edges are the links between them,
 * each edge tagged with its Link.
 */
using System;
using System.Collections.Generic;
using QuikGraph;
using System.Linq;
using Flashback.Entities.DataContext;
using Flashback.Common;
using MoreLinq;

namespace Flashback.Application {
	public class SnapshotGraph : BidirectionalGraph<Snapshot, TaggedEdge<Snapshot, Link>> {

		public static SnapshotGraph BuildGraph(ICollection<Snapshot> snapshots, ICollection<Link> links) {
			var result = new SnapshotGraph();

			// Sorting by date before DistinctBy keeps the earliest snapshot for each primary URI;
			// for example, two snapshots of one URI dated day 1 and day 2 leave only the day-1
			// snapshot.
			var snapshotsToAdd = snapshots.OrderBy(s => s.LastChangeInfo.Date).DistinctBy(s => s.PrimaryUriString).ToList();

			result.AddVertexRange(snapshotsToAdd);

			var snapshotLookup = snapshotsToAdd.SelectMany(s => s.Locators, (s, l) => new { Snapshot = s, Locator = l.Uri }).ToLookup(arg => arg.Locator, arg =>  arg.Snapshot);

			// A link is dropped when its source or target URI matches no locator, and links that
			// join the same pair of snapshots become one edge.
			var edges = links.Select
					(link => new
					{
						Source = snapshotLookup[link.SourceUri].FirstOrDefault(),
						Target = snapshotLookup[link.TargetUri].FirstOrDefault(),
						Link = link
					}).Where(t => t.Target != null && t.Source != null)
				  .Distinct(_ => new { Source = _.Source, Target = _.Target })
				.Select(t => new TaggedEdge<Snapshot, Link>(t.Source, t.Target, t.Link)).ToList();

			result.AddEdgeRange(edges);

			return result;
		}
	}
}
