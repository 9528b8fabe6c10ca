namespace PrivoRix.ViewModels;

// La carga que la vista pide al mostrarse (OnLoaded): la misma consulta de Consultar.
public partial class ReporteClientesInactivosViewModel
{
    public Task CargarAsync()
    {
        Cargar();
        return Task.CompletedTask;
    }
}
