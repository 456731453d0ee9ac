// Stand-in for Phoenix.Common's observable base classes (Pelco.Phoenix.Common.ViewModel).
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelco.Phoenix.Common.ViewModel
{
    /// <summary>
    /// Base of the models: raises PropertyChanged when a property is set to a new value.
    /// </summary>
    public class SeObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged; returns whether the value changed.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Base of the view models.
    /// </summary>
    public class CommonViewModelBase : SeObservableObject
    {
    }
}
