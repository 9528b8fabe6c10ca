namespace PrivoRix.ViewModels;

/// <summary>
/// Lo que ve el cliente mientras la pantalla termina de cargar. Va adentro del visor, igual
/// que las pantallas, para que el título aparezca al abrirse la ventana.
/// </summary>
public sealed class CargandoPaginaViewModel : ViewModelBase
{
    /// <summary>
    /// Holds only the title, so the header can be shown before the real screen has finished
    /// building.
    /// </summary>
    public CargandoPaginaViewModel(string titulo)
    {
        Titulo = titulo;
    }

    public string Titulo { get; }
}
