using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

// Base de los ViewModels de página. Los ítems heredan de ObservableObject directo.
public abstract class ViewModelBase : ObservableObject
{
}
