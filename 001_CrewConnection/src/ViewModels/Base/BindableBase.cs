using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CrewConnection.ViewModels.Base
{
    /// <summary>
    /// Base for bindable objects. Listeners are notified only when a value actually changes.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        ///     Multicast event for property change notifications.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Make notification of property change simpler for views
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="storage"></param>
        /// <param name="value"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propName = null)
        {
            // Equals(object, object) handles null on either side. An unchanged value returns false
            // and raises no event.
            if (Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propName);
            return true;
        }

        /// <summary>
        /// If anybody wants to be notified about the property change
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="storage"></param>
        /// <param name="value"></param>
        /// <param name="action"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public virtual bool SetProperty<T>(ref T storage, T value, System.Action action, [CallerMemberName] string propName = null)
        {
            // The action runs only on a real change, and only after listeners have been notified.
            if (Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propName);
            action?.Invoke();
            return true;
        }

        /// <summary>
        ///     Method that raises the changed event for a certain property
        /// </summary>
        /// <param name="propName">
        ///     Name of the property used to notify listeners.  This
        ///     value is optional and can be provided automatically when invoked from compilers that
        ///     support <see cref="CallerMemberNameAttribute" />.
        /// </param>
        public virtual void RaisePropertyChanged([CallerMemberName] string propName = null)
        {
            // The handler is copied to a local so that an unsubscribe between the check and the
            // call cannot leave it null.
            var changed = PropertyChanged;
            if (Equals(changed, null))
                return;

            changed?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }

}
