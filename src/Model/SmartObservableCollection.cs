using System.Collections.ObjectModel;

namespace solbeto.Model
{
    public class SmartObservableCollection<T> : ObservableCollection<T>
    {
    }
}
