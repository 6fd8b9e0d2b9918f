// Stand-in for the host application's view model base and tool tab entry
// (Zenlelio.Micro.Application.ViewModels).
using System.ComponentModel;

namespace Zenlelio.Micro.Application.ViewModels
{
    public partial class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// While true, property changes are not raised.
        /// </summary>
        public bool SuspendPropertyChanged { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            if (!this.SuspendPropertyChanged)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A tab of the host's tool area: the host shows the control named by Source with the entry as
    /// its data context.
    /// </summary>
    public partial interface IApplicationTabEntry
    {
        bool IsAvailable { get; }

        string HeaderName { get; }

        string GroupName { get; }

        string Source { get; }

        bool IsExpanded { get; }

        string IconSource { get; }

        string Key { get; }

        int DisplayIndex { get; }

        string HelpId { get; }
    }
}
