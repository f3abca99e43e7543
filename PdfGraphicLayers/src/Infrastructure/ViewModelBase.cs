/*
 * Base for view models that raise PropertyChanged through Set, which assigns a backing field only
 * when the value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PdfGraphicLayers.Infrastructure
{
    /// <summary>
    /// Базовая ViewModel: INotifyPropertyChanged и Set().
    /// Без сторонних зависимостей.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses object.Equals, so arrays and other types without value equality compare by
            // reference. It returns false without notifying when nothing changed, letting callers
            // raise dependent notifications only on a real change.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
