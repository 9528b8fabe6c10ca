using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace PrivoRix.ViewModels;

/// <summary>
/// Editor del proceso de producción del producto elegido.
/// </summary>
public partial class ProcesoViewModel : ViewModelBase
{
    /// <summary>Arrastrando una etapa (FlujoDatos).</summary>
    [ObservableProperty] private bool _arrastrandoEtapa;

    /// <summary>Objeto arrastrado (FlujoDatos).</summary>
    [ObservableProperty] private object? _arrastrado;

    /// <summary>Pestaña activa.</summary>
    [ObservableProperty] private int _pestania;

    /// <summary>Perfil elegido.</summary>
    [ObservableProperty] private ComboItem? _perfilSel;

    /// <summary>Producto elegido.</summary>
    [ObservableProperty] private ComboItem? _productoSel;

    /// <summary>Vigencia del proceso elegido: desde / hasta.</summary>
    [ObservableProperty] private System.DateTime? _desde;

    /// <summary>Vigencia del proceso elegido: desde / hasta.</summary>
    [ObservableProperty] private System.DateTime? _hasta;

    /// <summary>Estado del editor de flujo de datos.</summary>
    [ObservableProperty] private FlujoDatos _flujo = null!;

    /// <summary>Raíz del árbol de la receta.</summary>
    [ObservableProperty] private NodoArbolReceta _arbol = null!;

    /// <summary>Cadena de valores para la barra de selección.</summary>
    [ObservableProperty] private IReadOnlyList<EslabonValor>? _cadena;

    /// <summary>Mensaje de estado de la barra inferior.</summary>
    [ObservableProperty, NotNull] private string? _estado;

    /// <summary><c>true</c> si el mensaje de estado corresponde a una advertencia.</summary>
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>Resumen del proceso cargado (sólo lectura).</summary>
    [ObservableProperty, NotNull] private string? _arbolResumen;

    /// <summary><c>true</c> durante la edición.</summary>
    [ObservableProperty] private bool _editando;

    /// <summary>Título de la franja de revisión.</summary>
    [ObservableProperty, NotNull] private string? _revisionTitulo;

    /// <summary>Color de la franja de revisión.</summary>
    [ObservableProperty, NotNull] private IBrush? _revisionColor;

    /// <summary>Color de fondo de la franja de revisión.</summary>
    [ObservableProperty, NotNull] private IBrush? _revisionFondo;

    /// <summary>Elemento elegido en el ComboBox «Producto» de «Agregar nuevo» del modal Insertar.</summary>
    [ObservableProperty] private ComboItem? _productoAgregar;

    /// <summary>Visibilidad del modal Insertar.</summary>
    [ObservableProperty] private bool _modalInsertar;

    /// <summary>Título del encabezado del modal Insertar.</summary>
    [ObservableProperty, NotNull] private string? _tituloInsertar;

    /// <summary>Visibilidad del panel «Nuevo CAMINO».</summary>
    [ObservableProperty] private bool _creandoCaminoVisible;

    /// <summary>Etapa elegida para el camino.</summary>
    [ObservableProperty] private ComboItem? _etapaElegida;

    /// <summary>Texto de «Etapa» (lo que el usuario tipea para uno nuevo).</summary>
    [ObservableProperty, NotNull] private string? _etapaNueva;

    /// <summary>Texto de «Nombre del camino».</summary>
    [ObservableProperty, NotNull] private string? _caminoNombre;

    /// <summary>Rubro elegido.</summary>
    [ObservableProperty] private string? _rubroElegido;

    /// <summary>Error de validación del modal Insertar.</summary>
    [ObservableProperty, NotNull] private string? _errorModal;

    /// <summary>Visibilidad del modal de edición de un Paso.</summary>
    [ObservableProperty] private bool _modalPaso;

    /// <summary>Nombre del Paso en edición.</summary>
    [ObservableProperty, NotNull] private string? _pasoNombre;

    /// <summary>Texto «Tiempo del paso» del modal.</summary>
    [ObservableProperty, NotNull] private string? _pasoTiempo;

    /// <summary>Texto «Preparación del paso» del modal.</summary>
    [ObservableProperty, NotNull] private string? _pasoPreparacion;

    /// <summary>Máquina elegida del ComboBox «Máquina».</summary>
    [ObservableProperty] private ComboItem? _maquinaElegida;

    /// <summary>Texto «Máquina nueva» del modal (lo que el usuario tipea para crear una nueva).</summary>
    [ObservableProperty, NotNull] private string? _maquinaNueva;

    /// <summary>Checkbox «Máquina externa».</summary>
    [ObservableProperty] private bool _maquinaExterna;

    /// <summary>Texto de ayuda del tiempo del paso.</summary>
    [ObservableProperty, NotNull] private string? _pasoAyudaTiempo;

    /// <summary>Visibilidad del modal «Agregar nuevo Control de calidad».</summary>
    [ObservableProperty] private bool _modalControl;

    /// <summary>Título del encabezado del modal «Agregar nuevo Control de calidad».</summary>
    [ObservableProperty, NotNull] private string? _tituloControl;
}
