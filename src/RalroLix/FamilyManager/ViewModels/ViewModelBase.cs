/*
 * Shared change notification for view models: SetField writes a backing field and raises
 * PropertyChanged with the caller's name, but only when the value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalroLix.FamilyManager.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses object.Equals, so an equal value raises nothing. Callers use the bool result to
            // run follow-up work only on a real change.
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
