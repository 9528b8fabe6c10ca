namespace PrivoRix.ViewModels;

/// <summary>
/// Una página que se vuelve a consultar cada vez que se abre desde el menú
/// (MainViewModel.DespuesDeAbrir).
/// </summary>
public interface IRefrescable
{
    void Refrescar();
}
