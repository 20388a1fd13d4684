/*
 * Base for these view models: Set stores a value and raises PropertyChanged under the caller's
 * property name only when Equals reports a difference, returning whether anything changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace dorvonix
{
    public abstract class VoipObservable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
