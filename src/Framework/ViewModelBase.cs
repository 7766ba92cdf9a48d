/*
 * Base class for view models: raises PropertyChanged so bound views re-read a property after a
 * subclass names it.
 */
using System.ComponentModel;

namespace MUC.Framework
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        #region Public Event

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied first so an unsubscribe between the null check and the call
            // cannot leave a null handler to invoke.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
