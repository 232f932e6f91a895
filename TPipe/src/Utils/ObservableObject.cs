/*
 * Raises PropertyChanged for changed values. If a synchronization context was captured when the
 * object was built, the event is posted to it; otherwise it is raised on the changing thread.
 */
using System.ComponentModel;
using System.Threading;

namespace TPipe.Utils
{
    public class ObservableObject : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                if (uiContext != null)
                    uiContext.Post(x =>
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName)), null);
                else
                    PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Captured at construction. On a thread without a context this is null, and events are
        /// then raised synchronously wherever the property changes.
        /// </summary>
        readonly SynchronizationContext uiContext = SynchronizationContext.Current;

        #endregion

        /// <summary>
        /// Uses object.Equals, so assigning an equal value returns false and raises nothing.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, string propertyName)
        {
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

}
