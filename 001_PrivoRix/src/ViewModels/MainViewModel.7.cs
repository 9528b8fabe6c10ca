namespace PrivoRix.ViewModels;

public partial class MainViewModel : ViewModelBase
{
}
