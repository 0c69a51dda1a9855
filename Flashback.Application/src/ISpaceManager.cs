/*
 * Service holding the open spaces (active, capture target, personal and history), found by id,
 * that opens, creates and closes local spaces. It raises events when a space opens or is closing,
 * and moves documents or copies snapshots between spaces. It also saves on request and reports
 * property changes.
 */
using Flashback.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Flashback.Application.Spaces;
using Flashback.Entities.DataContext;
using Flashback.Entities.Old;

namespace Flashback.Application
{
	public interface ISpaceManager : IService, IAutoSaveable, INotifyPropertyChanged
	{
		ISpace ActiveSpace { get; set; }
		ISpace CaptureTargetSpace { get;}
		ISpace PersonalSpace { get; }
		ISpace HistorySpace { get; }
		IEnumerable<ISpace> Spaces { get; }
		ISpace GetSpace(Guid spaceId);
		event EventHandler<ValueEventArgs<ISpace>> SpaceOpened;
		event EventHandler<ValueEventArgs<ISpace>> SpaceClosing;

		ISpace OpenLocalSpace(string spacePath);
		void CloseSpace(ISpace space);
		void MoveDocument(Document document, ISpace fromSpace, ISpace toSpace);
		void CopySnapshot(Snapshot snapshot, ISpace fromSpace, ISpace toSpace, bool includeRelatedAutoRecording);
		ISpace CreateLocalSpace(string localPath);
	}
}
