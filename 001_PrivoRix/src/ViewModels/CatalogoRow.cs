using System;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // Fila genérica para catálogos nombre+activo (Cargos, Comunas, Nacionalidades,
    // Tipos de documento, Sucursales).
    public partial class CatalogoRow : ObservableObject
    {
        /// <summary>
        /// init-only, so a row's identity cannot change after it is built.
        /// </summary>
        public long Id { get; init; }

        // Mientras se rellena la grilla: NO disparar OnActivoChanged, o la primera carga
        // arrasaría los flags de sync de fila fresca (bug corregido a raíz de CL con "0")
        public bool Cargando { get; set; }
        /// <summary>
        /// Called only for user changes to Activo. Setting Cargando to true before filling the grid
        /// and false afterwards keeps the load from firing it.
        /// </summary>
        public Action<CatalogoRow>? AlCambiarActivo { get; set; }

        [ObservableProperty] private string _nombre = "";

        [ObservableProperty] private bool _activo;

        // Convención del sitio (HIS_), igual que la grilla de Usuarios y Permisos:
        // sin columna "Check", ACTIVADO/DESACTIVADO con el texto en color y fila coloreada.
        public string ActivoTexto => Activo ? "ACTIVADO" : "DESACTIVADO";
        public string ActivoEtiqueta => Activo ? "Activado" : "Desactivado";

        // [ObservableProperty] genera OnActivoChanged(bool) (el CommunityToolkit acepta este
        // patrón). Aquí refresca los textos de estado y dispara el sync en cascada de la fila.
        partial void OnActivoChanged(bool value)
        {
            OnPropertyChanged(nameof(ActivoTexto));
            OnPropertyChanged(nameof(ActivoEtiqueta));
            // Notifications for the two texts are raised even while loading, so the grid still
            // shows the loaded state. Only the callback is suppressed.
            if (!Cargando) AlCambiarActivo?.Invoke(this);
        }
    }
}
