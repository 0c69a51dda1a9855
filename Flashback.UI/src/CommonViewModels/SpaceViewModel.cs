/*
 * Wraps one ISpace for the UI, exposing its id, name, local path and a one-letter badge, and
 * drives a SnapshotListStack that keeps the navigation history of snapshot lists. Search, topic
 * focus and history views each push a new list onto the stack, GoBack pops them, and each of these
 * changes raises a notification for GoBackEnabled so bound controls refresh. Snapshots are moved
 * in from other spaces through the space manager and the spaces' data contexts. Equality and
 * hashing follow the wrapped space, so two view models over the same space compare equal.
 */
namespace Flashback.UI.CommonViewModels
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.ObjectModel;
  using System.Diagnostics.Contracts;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Windows.Threading;

  using Caliburn.Micro;

  using LogManager = NLog.LogManager;

  using Controls.SnapshotList;

  using Flashback.Application;
  using Flashback.Entities;
  using Flashback.UI.Utils;

  using NLog;

  public class SpaceViewModel : PropertyChangedBase
  {
    private readonly Dispatcher dispatcher;

    private readonly ISpace space;

    private readonly ISpaceManager spaceManager;

    private readonly ISpaceViewModelFactory viewModelFactory;

    private TopicViewModel focusedTopic;

    private ObservableCollection<TopicViewModel> researches;

    private TopicViewModel selectedTopic;

    public SpaceViewModel(ISpace space, ISpaceViewModelFactory viewModelFactory, ISpaceManager spaceManager)
    {
      this.space = space;
      this.spaceManager = spaceManager;
      // Captures the dispatcher of whichever thread constructs this view model.
      this.dispatcher = Dispatcher.CurrentDispatcher;
      this.viewModelFactory = viewModelFactory;
      this.SnapshotListStack = new SnapshotListStack(this, viewModelFactory);
    }

    public Guid Id
    {
      get
      {
        return this.space.Id;
      }
    }

    public string Name
    {
      get
      {
        return this.space.Name;
      }
      set
      {
        this.space.Name = value;
      }
    }

    public string Location
    {
      get
      {
        // The cast requires the wrapped space to be a concrete Space; any other ISpace
        // implementation throws InvalidCastException here.
        return ((Space)this.space).LocalPath;
      }
    }

    public string Letter
    {
      get
      {
        // The personal space always shows a fixed letter; any other space shows the upper-cased
        // first character of its name, e.g. "work" gives "W", so the name must be non-empty.
        if (this.space == this.spaceManager.PersonalSpace)
        {
          return "F";
        }

        return this.Name[0].ToString().ToUpper();
      }
    }

    public SnapshotListStack SnapshotListStack { get; }

    public bool GoBackEnabled
    {
      get
      {
        // Going back is blocked while the current list holds search text, so a search list is left
        // only by clearing the search through SetSearchText, which pops it.
        return this.SnapshotListStack.CanGoBack && String.IsNullOrEmpty(this.SnapshotListStack.CurrentList.ViewModel.SearchText);
      }
    }

    protected internal ISpace Model
    {
      get
      {
        return this.space;
      }
    }

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public void CloseSpace()
    {
      this.spaceManager.CloseSpace(this.space);
    }

    public override string ToString()
    {
      Contract.Ensures(Contract.Result<string>() != null);
      return this.Name;
    }

    public void SetSearchText(string searchText)
    {
      // Empty text pops the search list only if one is showing; non-empty text pushes a search
      // list only when none is current, so typing "a" then "ab" pushes once and updates the same
      // list.
      if (String.IsNullOrEmpty(searchText))
      {
        if (!String.IsNullOrEmpty(this.SnapshotListStack.CurrentList.ViewModel.SearchText))
        {
          this.SnapshotListStack.GoBack();
        }
      }
      else
      {
        if (String.IsNullOrEmpty(this.SnapshotListStack.CurrentList.ViewModel.SearchText))
        {
          this.SnapshotListStack.CreateNewList(SnapshotListMode.Search);
        }

        this.SnapshotListStack.CurrentList.ViewModel.SearchText = searchText;
      }

      this.NotifyOfPropertyChange(() => this.GoBackEnabled);
    }

    public void SetFocusedTopicFromSnapshot(SnapshotViewModel snapshot)
    {
      EventLogger.Log("UI.ShowTopic", null);

      this.SnapshotListStack.CreateNewList(SnapshotListMode.Topic);

      var current = this.SnapshotListStack.CurrentList;

      // The snapshot must belong to a topic, since reading Value on a missing TopicId throws.
      current.ViewModel.FocusedTopic = this.viewModelFactory.GetViewModel(snapshot.Model.TopicId.Value);
      // Selection is cleared before it is set, so it passes through null even when this snapshot
      // was already selected.
      current.ViewModel.SelectedSnapshot = null;
      current.ViewModel.SelectedSnapshot = snapshot;
      current.ViewModel.CenteredSnapshot = snapshot;
      current.ViewModel.HoveredSnapshot = snapshot;

      this.NotifyOfPropertyChange(() => this.GoBackEnabled);
    }

    public void ShowSnapshotInHistory(SnapshotViewModel snapshot)
    {
      EventLogger.Log("UI.ShowSnapshotInHistory", null);

      this.SnapshotListStack.CreateNewList(SnapshotListMode.History);

      var current = this.SnapshotListStack.CurrentList;

      current.ViewModel.CenteredSnapshot = snapshot;
      current.ViewModel.SelectedSnapshot = null;
      current.ViewModel.SelectedSnapshot = snapshot;

      this.NotifyOfPropertyChange(() => this.GoBackEnabled);
    }

    public void GoBack()
    {
      // Keeps GoToHistoryListStart and direct calls from popping a search list or the last list.
      if (!this.GoBackEnabled)
      {
        return;
      }

      EventLogger.Log("UI.GoBack", null);

      this.SnapshotListStack.GoBack();

      this.NotifyOfPropertyChange(() => this.GoBackEnabled);
    }

    public void GoToHistoryListStart()
    {
      // Pops until only one list remains or the current list holds search text.
      while (this.GoBackEnabled)
      {
        this.GoBack();
      }
    }

    /// <summary>
    /// A snapshot dropped here from another space's list is copied here with its related
    /// auto-recordings, and leaves its space (History keeps its own).
    /// </summary>
    public void MoveSnapshotToThisSpace(SnapshotViewModel snapshot)
    {
      // The source is the first other space whose store contains the snapshot id; each candidate
      // is probed through its own read-only context, and if none matches nothing is moved.
      var fromSpace = this.spaceManager.Spaces.FirstOrDefault(s => s.Id != this.space.Id && ContainsSnapshot(s, snapshot.SnapshotId));
      if (fromSpace == null)
      {
        return;
      }

      this.spaceManager.CopySnapshot(snapshot.Model, fromSpace, this.space, true);
      // A History source keeps its copy; any other source has the snapshot deleted after the copy.
      if (fromSpace.SpaceType != SpaceType.History)
      {
        using (var context = fromSpace.GetReadWriteDataContext())
        {
          // Single throws if the snapshot is absent from the source or stored more than once.
          context.Snapshots.Remove(context.Snapshots.Single(s => s.Id == snapshot.SnapshotId));
          context.SaveChanges();
        }
      }
    }

    private static bool ContainsSnapshot(ISpace space, Guid snapshotId)
    {
      using (var context = space.GetReadOnlyDataContext())
      {
        return context.Snapshots.Any(s => s.Id == snapshotId);
      }
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
      {
        return false;
      }

      if (ReferenceEquals(this, obj))
      {
        return true;
      }

      if (obj.GetType() != this.GetType())
      {
        return false;
      }

      // The type check above makes this cast safe to rely on, and the overload compares the
      // wrapped spaces.
      return this.Equals((SpaceViewModel)obj);
    }

    public override int GetHashCode()
    {
      // A null space hashes to 0, matching Equals, under which two view models with null spaces
      // are equal.
      if (this.space == null)
      {
        return 0;
      }

      return this.space.GetHashCode();
    }

    public static bool operator ==(SpaceViewModel left, SpaceViewModel right)
    {
      // The static object.Equals handles null operands before calling the Equals override.
      return Equals(left, right);
    }

    public static bool operator !=(SpaceViewModel left, SpaceViewModel right)
    {
      return !Equals(left, right);
    }

    protected bool Equals(SpaceViewModel other)
    {
      return Equals(this.space, other.space);
    }
  }
}
