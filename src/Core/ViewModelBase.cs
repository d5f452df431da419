/*
 * Base for view models that raises PropertyChanged by name. SetProperty stores a value only when
 * the default equality comparer finds it different, taking the property name from the caller. For
 * example, assigning "a" to a field that already holds "a" returns false and raises no event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrineTo.Core
{
    /// <summary>Основа вью-моделей: уведомления об изменении свойств.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Присваивает и уведомляет; true — значение изменилось.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
