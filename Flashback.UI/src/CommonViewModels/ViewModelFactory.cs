/*
 * Hands out one space view-model factory per space, creating it on first request through the
 * injected delegate and caching it in a concurrent dictionary. Lookups by id or for the capture
 * target space first resolve the space through the application manager's space manager, then share
 * the same cache. Stop disposes the cached factories.
 */
using System;
using System.Collections.Concurrent;
using Flashback.Application;
using Flashback.Common;

namespace Flashback.UI.CommonViewModels
{
    public class ViewModelFactory : IViewModelFactory, IService
    {

        readonly IApplicationManager applicationManager;
        readonly Func<ISpace, SpaceViewModelFactory> spaceViewModelFactory;
        /// <summary>
        /// Keyed by the space object itself, so repeated requests for an equal key return the same
        /// factory.
        /// </summary>
        readonly ConcurrentDictionary<ISpace, ISpaceViewModelFactory> spaceViewModelFactories = new ConcurrentDictionary<ISpace, ISpaceViewModelFactory>(); 
        public ViewModelFactory(IApplicationManager applicationManager, Func<ISpace, SpaceViewModelFactory> spaceViewModelFactory)
        {
            this.applicationManager = applicationManager;
            this.spaceViewModelFactory = spaceViewModelFactory;
        }

        #region IService

        public void Start()
        {
        }

        public void Stop()
        {
            foreach (var f in this.spaceViewModelFactories)
            {
                f.Value.Dispose();
            }
        }

        #endregion

        #region public methods

        public ISpaceViewModelFactory GetSpaceViewModelFactory(ISpace space)
        {
            // Under a race GetOrAdd may run the delegate more than once for one space, but only
            // one result is stored and returned to every caller.
            return spaceViewModelFactories.GetOrAdd(space, s => spaceViewModelFactory(space));
        }

        public ISpaceViewModelFactory GetSpaceViewModelFactory(Guid spaceId)
        {
            ISpace space = applicationManager.SpaceManager.GetSpace(spaceId);
            // Routing through the ISpace overload keeps id lookups on the same cache.
            return GetSpaceViewModelFactory(space);
        }

        public ISpaceViewModelFactory GetCaptureTargetSpaceViewModelFactory()
        {
            return GetSpaceViewModelFactory(applicationManager.SpaceManager.CaptureTargetSpace);
        }

        public ActiveSnapshotInfoViewModel CreateViewModel(ActiveSnapshotInfo activeSnapshotInfo)
        {
            return new ActiveSnapshotInfoViewModel(activeSnapshotInfo, this);
        }

        #endregion
    }
}
