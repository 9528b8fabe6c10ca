using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class UsuarioRow : ObservableObject
    {
        public long Id { get; set; }
        public string Usuario { get; set; } = "";
        public string Rut { get; set; } = "";
        public string NombreCompleto { get; set; } = "";
        /// <summary>
        /// RoleId and RolNombre are separate fields, so the name shown is not derived from the id.
        /// </summary>
        public long RoleId { get; set; }
        public string RolNombre { get; set; } = "";
        public long? PersonalId { get; set; }
        public string RecoveryEmail { get; set; } = "";
        /// <summary>
        /// Defaults to "*", not an empty string.
        /// </summary>
        public string Sucursales { get; set; } = "*";
        public string SucursalesNombres { get; set; } = "";

        // Mientras se rellena la grilla: NO disparar OnActivoChanged, o la primera carga
        // arrasaría los flags de sync de usuarios frescos (bug corregido a raíz de CL)
        public bool Cargando { get; set; }
        /// <summary>
        /// Invoked only when Activo changes while Cargando is false. Clear Cargando only after the
        /// row's values are loaded.
        /// </summary>
        public Action<UsuarioRow>? AlCambiarActivo { get; set; }

        [ObservableProperty] private bool _activo;
        /// <summary>
        /// Estado is a plain string and is not updated when Activo changes.
        /// </summary>
        public string Estado { get; set; } = "Activo";

        // [ObservableProperty] genera OnActivoChanged(bool) (el CommunityToolkit acepta
        // este patrón); aquí dispara el sync en cascada de la fila
        partial void OnActivoChanged(bool value)
        {
            if (!Cargando) AlCambiarActivo?.Invoke(this);
        }
    }

    public partial class SucursalCheck : ObservableObject
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";

        [ObservableProperty] private bool _marcada;
    }
    public partial class PermisoCheck : ObservableObject
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public string Flag { get; init; } = "";

        // Mientras se rellena el árbol al abrir el editor: no auditar cada switch
        public bool Cargando { get; set; }
        /// <summary>
        /// Called on every IsChecked change made while Cargando is false. Set Cargando before
        /// assigning the initial value, or opening the editor fires it.
        /// </summary>
        public Action<PermisoCheck>? AlCambiar { get; set; }

        [ObservableProperty] private bool _isChecked;

        // [ObservableProperty] genera OnIsCheckedChanged(bool) (el CommunityToolkit
        // acepta este patrón); aquí sólo audita el cambio.
        partial void OnIsCheckedChanged(bool value)
        {
            if (!Cargando) AlCambiar?.Invoke(this);
        }
    }

    public partial class GrupoPermisos : ObservableObject
    {
        public string Nombre { get; init; } = "";
        /// <summary>
        /// A group's list of switches. Toggling Activo on the group does not change the switches'
        /// IsChecked.
        /// </summary>
        public List<PermisoCheck> Permisos { get; init; } = new();

        // Mientras se rellena el árbol al abrir el editor: no auditar cada activación
        public bool Cargando { get; set; }
        public Action<GrupoPermisos>? AlCambiarActivo { get; set; }

        [ObservableProperty] private bool _activo;

        // [ObservableProperty] genera OnActivoChanged(bool) (el CommunityToolkit
        // acepta este patrón); aquí sólo audita el cambio.
        partial void OnActivoChanged(bool value)
        {
            // Setting Activo to its current value raises no change, so the callback does not fire.
            if (!Cargando) AlCambiarActivo?.Invoke(this);
        }
    }

    public partial class ModuloPermisos : ObservableObject
    {
        public string Nombre { get; init; } = "";
        public string IconoKey { get; init; } = "IconParametros";
        public List<GrupoPermisos> Grupos { get; init; } = new();
        /// <summary>
        /// Looked up on every read. Returns null when the key is missing or the resource is not a
        /// StreamGeometry. Requires Application.Current to be set.
        /// </summary>
        public StreamGeometry? Icono => Application.Current!.TryGetResource(IconoKey, null, out var r) ? r as StreamGeometry : null;

        // Mientras se rellena el árbol al abrir el editor: no auditar cada activación
        public bool Cargando { get; set; }
        /// <summary>
        /// The handler is where exclusivity is enforced: nothing in this class closes the other
        /// modules.
        /// </summary>
        public Action<ModuloPermisos>? AlCambiarActivo { get; set; }

        // Acordeón: sólo un módulo abierto a la vez, como la grilla de permisos del PHP
        [ObservableProperty] private bool _activo;

        // [ObservableProperty] genera OnActivoChanged(bool) (el CommunityToolkit
        // acepta este patrón); aquí sólo audita el cambio.
        partial void OnActivoChanged(bool value)
        {
            // Fires only for changes made outside loading, so opening the editor with a module
            // expanded is not audited.
            if (!Cargando) AlCambiarActivo?.Invoke(this);
        }
    }
}
