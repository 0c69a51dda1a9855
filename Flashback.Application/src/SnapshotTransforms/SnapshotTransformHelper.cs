/*
 * Applies a per-locator transform that may replace each locator with zero, one or several. A
 * locator whose transform throws is logged at debug level and dropped, and the other locators go
 * on.
 */
namespace Flashback.Application.SnapshotTransforms;

using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Entities.DataContext;
using NLog;

public static class SnapshotTransformHelper
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    #region Public Methods and Operators

    /// <summary>
    /// Lazy: no transform runs until the result is enumerated.
    /// </summary>
    public static IEnumerable<Locator> TransformLocators(
        this IEnumerable<Locator> locators,
        Func<Locator, IEnumerable<Locator>> transform)
    {
        foreach (var original in locators)
        {
            Locator[] transformed;
            try
            {
                // ToArray forces the transform's whole output inside the try. Errors from iterator
                // transforms are caught here, and a failing locator's partial output is thrown
                // away.
                transformed = transform(original).ToArray();
            }
            catch (Exception ex)
            {
                Log.DebugException("Failed to transform locator: " + original, ex);
                continue;
            }
            foreach (var locator in transformed)
            {
                yield return locator;
            }
        }
    }

    public static void TransformLocators(this SnapshotWithLinks snapshot, Func<Locator, IEnumerable<Locator>> transform)
    {
        // ToList runs the lazy sequence at once and replaces Locators with a new list.
        snapshot.Locators = snapshot.Locators.TransformLocators(transform).ToList();
    }
    #endregion
}
