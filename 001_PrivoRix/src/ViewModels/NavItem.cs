using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using PrivoRix.Views;

namespace PrivoRix.ViewModels;

/// <summary>
/// Entrada del menú izquierdo: un acceso a una pantalla del sistema.
///
/// La pantalla se crea recién cuando el usuario entra al acceso, y queda viva hasta que
/// el acceso la suelta.
/// </summary>
public partial class NavItem : ObservableObject
{
    /// <summary>
    /// Null factory means the entry only groups children and opens no screen of its own; EsGrupo
    /// reads this.
    /// </summary>
    private readonly Func<ViewModelBase>? _factory;
    /// <summary>
    /// Cached screen: stays null until first opened or set through PonerPagina or Heredar, and goes
    /// back to null only in SoltarPagina.
    /// </summary>
    private ViewModelBase? _page;
    private readonly string? _nombre;

    /// <summary>Texto del acceso en el menú.</summary>
    public string Titulo { get; }
    /// <summary>Clave del GRWIcons a usar ("GRWHome", "GRWUser", ...).</summary>
    public string IconoKey { get; }

    [ObservableProperty] private bool _esActual;

    /// <summary>Técnico: marca del paquete (identificador de la función).</summary>
    public string Tecnico { get; init; } = "";
    /// <summary>Color del encabezado de la pantalla. Gris si la pantalla no dice cuál es el suyo.</summary>
    public IBrush ColorEncabezado { get; init; } = Brushes.Gray;

    /// <summary>Las subpantallas del acceso. Vacío en los accesos que no agrupan.</summary>
    public List<NavItem> Hijos { get; } = new();

    public NavItem(string titulo, string iconoKey, Func<ViewModelBase>? factory = null)
    {
        Titulo = titulo;
        IconoKey = iconoKey;
        _factory = factory;
    }

    /// <summary>true cuando la entrada agrupa pantallas (el acceso Sistema) y no abre ninguna
    /// por sí sola: se pinta una División con sus hijos abajo.</summary>
    public bool EsGrupo => _factory == null;

    /// <summary>Nombre de la función. Si no se da, queda el título.</summary>
    public string Nombre { get => _nombre ?? Titulo; init => _nombre = value; }

    /// <summary>Lo que ve el técnico al parar el mouse: la función con su marca.</summary>
    public string? Ayuda => Tecnico.Length > 0 && Tecnico != Nombre ? Nombre + " · " + Tecnico : null;

    /// <summary>div del Sistema: lleva el nombre de la pantalla agrupada, no es un acceso.</summary>
    public bool EsEncabezado { get; init; }
    /// <summary>Acceso: lleva ícono.</summary>
    public bool EsEntrada => !EsEncabezado;

    /// <summary>Div del que cuelga este acceso (null: estos accesos no cuelgan de nadie).</summary>
    public NavItem? Padre { get; init; }
    /// <summary>true cuando el acceso es hijo de un div: van aparte, con más sangría.</summary>
    public bool EsHijo => Padre != null;
    /// <summary>true si el acceso agrupa pantallas (los div): son los únicos que se pueden
    /// desplegar — mostrar/ocultar sus hijos.</summary>
    public bool TieneHijos => Hijos.Count > 0;
    /// <summary>Sangría desde la izquierda: los hijos se ven metidos bajo el div de donde cuelgan.</summary>
    public Thickness Sangria => EsHijo ? new Thickness(22, 0, 0, 0) : default;
    /// <summary>Normal: se entiende qué acceso es por su icono aunque sea hijo de un div.</summary>
    public bool MuestraIcono => true;
    /// <summary>Clave del informe del acceso, o null.</summary>
    public string? ClaveInforme { get; init; }
    /// <summary>Ruta legible del acceso: el div y el nombre ("Mantención/Panel de control").</summary>
    public string Ruta => Padre == null ? Titulo : Padre.Titulo + "/" + Titulo;
    /// <summary>Lo que mira el buscador del menú: el nombre, el div donde cae y la marca
    /// técnica.</summary>
    public string Texto => $"{Nombre} {Padre?.Nombre} {Tecnico}".Trim();

    /// <summary>
    /// Changing this also changes EnBloque for the entry itself; the children are notified by hand
    /// in OnExpandidoChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EnBloque))]
    private bool _expandido;

    [ObservableProperty]
    private bool _saliendo;

    /// <summary>
    /// Each child's EnBloque reads Padre.Expandido, so the parent must tell every child, or
    /// children would stay drawn in or out of the block after a toggle.
    /// </summary>
    partial void OnExpandidoChanged(bool value)
    {
        foreach (NavItem h in Hijos)
            h.OnPropertyChanged(nameof(NavItem.EnBloque));
    }

    /// <summary>El acceso está dentro de un bloque que arma la app: su div, mientras esté desplegado.</summary>
    public bool EnBloque => (TieneHijos && Expandido) || Padre?.Expandido == true;

    /// <summary>Posición del hijo dentro de su div (1, 2, 3...).</summary>
    public int IndiceHijo { get; init; }
    /// <summary>true cuando el acceso es hijo y el que cierra el div del que cuelga: lo que queda desprendido
    /// abajo recibe el borde redondeado.</summary>
    public bool EsUltimoHijo => Padre?.Hijos.Count > 0 && Padre.Hijos[^1] == this;
    /// <summary>Esquinas del bloque: el div las tiene redondeadas arriba. El que cierra el hueco, abajo.</summary>
    public CornerRadius EsquinasBloque => TieneHijos ? new CornerRadius(9, 9, 0, 0)
                                         : EsUltimoHijo ? new CornerRadius(0, 0, 9, 9) : default;
    /// <summary>Al desplegarse, el hijo aparece de a uno, con un instante entre uno y otro.</summary>
    public bool EntraAnimado { get; set; }

    /// <summary>
    /// Looks up the icon key among the application resources each time it is read; an unknown key,
    /// or a resource that is not a StreamGeometry, gives null instead of throwing.
    /// </summary>
    public StreamGeometry? Icono => Application.Current!.TryGetResource(IconoKey, null, out var o)
        ? o as StreamGeometry : null;

    // La pantalla se crea recién al entrar al acceso (no se hace ninguna consulta hasta que
    // el usuario quiere ver el informe) y queda cacheada: volver a entrar retoma la misma.
    public ViewModelBase Page => (_page ??= _factory?.Invoke())!;

    /// <summary>
    /// True only once a screen exists, so asking this never creates one, unlike reading Page.
    /// </summary>
    public bool PaginaViva => _page != null;

    /// <summary>Cuando el menú reconstruye los accesos, la función nueva hereda la pantalla que
    /// ya estaba cargada.</summary>
    public void Heredar(NavItem anterior)
    {
        // Only a loaded screen is carried over: if the old entry had none, whatever this entry
        // already holds is kept.
        if (anterior._page != null) _page = anterior._page;
    }

    /// <summary>La pantalla se crea y no se muestra: el acceso queda listo.</summary>
    internal ViewModelBase? CrearPagina() => _factory?.Invoke();
    /// <summary>
    /// Never replaces a screen already cached, so a screen built in advance cannot overwrite one
    /// the user has open.
    /// </summary>
    internal void PonerPagina(ViewModelBase pagina) { if (_page == null) _page = pagina; }
    /// <summary>
    /// The screen is disposed before the reference is dropped; an exception from Dispose is
    /// swallowed so the entry is always cleared and Page builds a fresh one next time.
    /// </summary>
    internal void SoltarPagina()
    {
        if (_page is IDisposable d) try { d.Dispose(); } catch { }
        _page = null;
    }
}
