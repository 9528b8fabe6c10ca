/*
 * Keeps the view in step with its view model. When the data context changes, it moves its
 * PropertyChanged subscription to the new model. It then reacts to three notifications: focusing
 * the season name box, selecting a path in the tree, or clearing the season form for a new entry.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using PrivoRix.Models;

namespace PrivoRix.Views;

/// <summary>
/// Vista de obras/temporadas.
/// </summary>
public partial class ObrasView : UserControl
{
    /// <summary>Expone el ViewModel asignado como DataContext.</summary>
    public ObrasViewModel? Estado => DataContext as ObrasViewModel;

    /// <summary>
    /// Remembers the model currently subscribed, so the handler can be detached from it once the
    /// data context is replaced.
    /// </summary>
    private ObrasViewModel? estadoSuscrito;

    public ObrasView()
    {
        InitializeXaml();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Detaching from the previous model first means a replaced model no longer triggers this
        // handler.
        if (estadoSuscrito is not null)
            estadoSuscrito.PropertyChanged -= EstadoPropertyChanged;
        estadoSuscrito = Estado;

        if (Estado is not null)
        {
            // Removing before adding keeps at most one subscription if the same model is assigned
            // again.
            Estado.PropertyChanged -= EstadoPropertyChanged;
            Estado.PropertyChanged += EstadoPropertyChanged;
        }
    }

    private void EstadoPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ObrasViewModel.TemporadaElegida):
                TextBox? cajaNom = this.FindControl<TextBox>("txtTempNom");
                cajaNom?.Focus();
                break;

            case nameof(ObrasViewModel.SeleccionarCamino):
                // Null or empty paths are ignored, so clearing the property leaves the tree
                // selection unchanged.
                if (!string.IsNullOrEmpty(Estado!.SeleccionarCamino))
                    trvTemporadas.SeleccionarCamino(Estado.SeleccionarCamino);
                break;

            case nameof(ObrasViewModel.NuevaTemporadaSolicitada):
                // Only a true value resets the form; setting the flag back to false does nothing
                // here.
                if (Estado!.NuevaTemporadaSolicitada)
                {
                    Estado.NombreTemporada = string.Empty;
                    Estado.DescripcionTemporada = string.Empty;
                    Estado.LugarSede = string.Empty;
                    Estado.FechaIniTemporada = DateTime.Today;
                    Estado.FechaFinTemporada = DateTime.Today;
                    Estado.EstadoTemporada = "Preparada";

                    Estado.EstadoFormulario = "Alta de temporada";
                }
                break;
        }
    }
}
