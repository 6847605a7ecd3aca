/*
 * Base class that raises INotifyPropertyChanged events on behalf of derived classes, with a switch
 * that mutes them.
 */
using System.ComponentModel;

namespace Solrovex.Kernel
{
    public class NotifyPropertyChanged: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// While true, OnPropertyChanged raises nothing. Suppressed events are dropped, not queued,
        /// so unfreezing does not replay them.
        /// </summary>
        protected bool FrozenCollectionChangedNotifications;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null && !FrozenCollectionChangedNotifications)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public virtual void FreezeCollectionChangedNotifications(bool freeze)
        {
            FrozenCollectionChangedNotifications = freeze;
        }
    }
}
