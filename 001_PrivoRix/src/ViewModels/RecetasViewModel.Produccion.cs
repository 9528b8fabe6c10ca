/*
 * Part of the recipes view model that holds the production-opening command, a reset step that
 * passes a fixed text to Painted, and a private recipe-row record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class RecetasViewModel : ObservableObject
{
    private void ResetRaiz()
    {
        Painted("Texto mas antiguo registro");
    }

    public IAsyncRelayCommand<IdDocRow?> AbrirProduccionCommand { get; }

    private sealed record RecetaFila((Materia m, EnlaceCompra? enl) linea, int idGui, string origenResuelto);
}
