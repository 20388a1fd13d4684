using System.ComponentModel;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
}
