/*
 * Base for view models: it raises PropertyChanged for bound properties and, by deriving from
 * DefaultDropHandler, can serve as a drop handler. Set assigns and notifies unconditionally, and
 * OnPropertyChanged2 only forwards to OnPropertyChanged.
 */
using GongSolutions.Wpf.DragDrop;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SMLoggerFree.ViewModels
{
  public class BaseViewModel : DefaultDropHandler, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
      field = value;
      OnPropertyChanged(propertyName);
    }

    public void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void OnPropertyChanged2(string propertyName)
    {
      OnPropertyChanged(propertyName);
    }
  }
}
