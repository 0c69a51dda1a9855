using Caliburn.Micro;
using Flashback.Application;

namespace Flashback.UI.Settings
{
    /// <summary>One open space as the Settings window lists it: name, folder, kind, whether it can be closed.</summary>
    public class OpenSpaceItem : PropertyChangedBase
    {
        private bool isActive;

        public OpenSpaceItem(ISpace space, bool isPersonal, bool isHistory, bool isActive)
        {
            Space = space;
            IsPersonal = isPersonal;
            IsHistory = isHistory;
            this.isActive = isActive;
            Name = space.Name;
            // Only local spaces (Space) have a folder.
            Location = (space as Space)?.LocalPath;
        }

        public ISpace Space { get; }

        public string Name { get; }

        public string Location { get; }

        public bool IsPersonal { get; }

        public bool IsHistory { get; }

        /// <summary>"Personal", "History" or empty.</summary>
        public string Kind => IsPersonal ? "Personal" : IsHistory ? "History" : string.Empty;

        /// <summary>The Personal and the History space stay open as long as the program runs.</summary>
        public bool CanClose => !IsPersonal && !IsHistory;

        /// <summary>The space the dock panel shows.</summary>
        public bool IsActive
        {
            get => isActive;
            set
            {
                if (value == isActive) return;
                isActive = value;
                NotifyOfPropertyChange(() => IsActive);
            }
        }

        /// <summary>Personal first, then the other spaces, History last.</summary>
        internal int Order => IsPersonal ? 0 : IsHistory ? 2 : 1;

        public override string ToString()
        {
            return Name;
        }
    }
}
