using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.ViewModels;

/// <summary>Fila del listado de plantillas del editor del diseñador.</summary>
public partial class EtqPlantillaFila : ObservableObject
{
    public Plantilla P { get; init; } = null!;
    [ObservableProperty] private bool _sucia;
    public string Titulo => P.Nombre.Length > 0 ? P.Nombre : "(sin nombre)";

    /// <summary>Tamaño y, si corresponde, hoja de etiquetas (<c>210×297 mm · 21 por hoja</c>).</summary>
    public string Detalle
    {
        get
        {
            // A round template is shown as a diameter only when width and height match within 0.05
            // mm; an oval keeps the width × height form.
            string tam = P.Redonda && Math.Abs(P.Ancho - P.Alto) < 0.05
                ? $"Ø {P.Ancho:0.#} mm" : $"{P.Ancho:0.#} × {P.Alto:0.#} mm";
            var h = P.Hoja;
            return tam + (h is null ? "" : $" · {h.PorHoja} por hoja");
        }
    }

    /// <summary>
    /// Titulo and Detalle are computed from P, so after editing the template the view only updates
    /// when this is called.
    /// </summary>
    public void Refrescar()
    {
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(Detalle));
    }
}

/// <summary>Comparable por valor; en un selector muestra su nombre.</summary>
public sealed record EtqOpcion(string Clave, string Nombre)
{
    public override string ToString() => Nombre;
}

/// <summary>Nodo del árbol de plantillas del editor del diseñador: o bien una carpeta o bien una
/// plantilla (envuelve <see cref="EtqPlantillaFila"/>). Colapsable por nodo; <c>Sangria</c> se
/// calcula desde <c>Nivel</c> para pintar la estructura sin un TreeDataGrid.</summary>
public partial class EtqNodo : ObservableObject
{
    public bool EsCarpeta { get; init; }
    public string Ruta { get; init; } = "";
    public EtqPlantillaFila? Fila { get; init; }
    public int Nivel { get; init; }
    public string Detalle { get; init; } = "";

    [ObservableProperty] private bool _abierta = true;
    [ObservableProperty] private bool _editando;
    [ObservableProperty] private string _nombreEdit = "";

    /// <summary>
    /// Cerrada and Mostrando are derived, so each needs an explicit notification when its source
    /// flag changes.
    /// </summary>
    partial void OnAbiertaChanged(bool value) => OnPropertyChanged(nameof(Cerrada));
    partial void OnEditandoChanged(bool value) => OnPropertyChanged(nameof(Mostrando));

    /// <summary>Alterna entre la fila de visualización y la fila de renombrar.</summary>
    public bool Mostrando => !Editando;

    public bool EsEtiqueta => !EsCarpeta;
    /// <summary>
    /// Each level indents 16 units: a node at Nivel 2 gets a left margin of 32.
    /// </summary>
    public Avalonia.Thickness Sangria => new(Nivel * 16.0, 0, 0, 0);
    public string Titulo => EsCarpeta ? Etiquetador.NombreDe(Ruta) : Fila?.Titulo ?? "";
    /// <summary>
    /// Reads the row's mark at call time; a change on the row reaches the tree only through
    /// Refrescar.
    /// </summary>
    public bool Sucia => Fila?.Sucia ?? false;
    public bool Cerrada => !Abierta;

    /// <summary>Avisa que cambiaron el título o la marca de cambios sin guardar de la plantilla.</summary>
    public void Refrescar()
    {
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(Sucia));
    }
}

/// <summary>Fila de la papelera del etiquetador.</summary>
public sealed record EtqEliminada(Eliminada E)
{
    public string Nombre => E.Nombre;
    public string Detalle
    {
        get
        {
            // Nested folders such as "a/b" are shown as "a › b".
            string quien = E.Carpeta.Length > 0 ? E.Carpeta.Replace("/", " › ") : "";
            // Cuando is parsed with the invariant culture; if it cannot be parsed, the date part
            // is left out rather than failing.
            string cuando = DateTime.TryParse(E.Cuando,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
                ? $"  ·  eliminada el {d:dd-MM-yyyy HH:mm}" : "";
            return $"{E.Ancho:0.#} × {E.Alto:0.#} mm"
                + (quien.Length > 0 ? "  ·  " + quien : "")
                + cuando;
        }
    }
}

/// <summary>Color del selector del diseñador: el hex, su nombre y su pincel ya resueltos.</summary>
public sealed record EtqColor(string Hex, string Nombre)
{
    /// <summary>El pincel del color. Un hex que no se pueda leer da <see cref="Brushes.Transparent"/>.</summary>
    public IBrush Pincel => Etiquetador.ColorDe(Hex) is { } c ? new ImmutableSolidColorBrush(c) : Brushes.Transparent;

    /// <summary>La opción sin color (hex vacío).</summary>
    public bool Ninguno => Hex.Length == 0;
}

/// <summary>Columna marcable del importador de precios para etiquetas.</summary>
public partial class EtqColumna : ObservableObject
{
    public string Nombre { get; init; } = "";
    /// <summary>Lo asigna el padre para enterarse del cambio de marca.</summary>
    public Action<EtqColumna>? AlCambiar { get; set; }
    [ObservableProperty] private bool _marcada;
    /// <summary>
    /// Only fires on a real change, because the generated setter skips equal values.
    /// </summary>
    partial void OnMarcadaChanged(bool value) => AlCambiar?.Invoke(this);
}

/// <summary>Fila de la vista previa del archivo del importador: todas las columnas y una marca
/// para quitarla de la importación sin sacarla de la vista.</summary>
public partial class EtqFilaArchivo : ObservableObject
{
    public int Numero { get; init; }
    public IReadOnlyList<string> Celdas { get; init; } = Array.Empty<string>();
    /// <summary>Lo asigna el padre para enterarse del cambio de marca.</summary>
    public Action<EtqFilaArchivo>? AlCambiar { get; set; }

    [ObservableProperty] private bool _marcada = true;
    partial void OnMarcadaChanged(bool value)
    {
        // SeImprime and Tono depend on Marcada, so they are notified before the parent hears about
        // the change.
        OnPropertyChanged(nameof(SeImprime));
        OnPropertyChanged(nameof(Tono));
        AlCambiar?.Invoke(this);
    }

    /// <summary>Una fila marcada entra en la importación; la desmarcada se atenúa.</summary>
    public bool SeImprime => Marcada;
    /// <summary>
    /// Unticked rows stay visible at 38% opacity.
    /// </summary>
    public double Tono => Marcada ? 1.0 : 0.38;

    /// <summary>Celda i, vacía si la fila no la tiene: el archivo puede traer menos columnas que la
    /// última lectura.</summary>
    public string Celda(int i) => i >= 0 && i < Celdas.Count ? Celdas[i] ?? "" : "";
}

/// <summary>Fila del formulario de "Artículos en plantilla": qué saldrá impreso en la
/// etiqueta, con su cantidad propia por ítem. La marca decide qué entra en la hoja, y una
/// fila marcada imprime al menos una copia aunque la cantidad escrita no sea válida.</summary>
public partial class EtqItemFila : ObservableObject
{
    public Item I { get; init; } = null!;
    public string Codigo => I.Codigo;
    public string Nombre => I.Nombre;
    public string Precio => I.Precio > 0 ? EtiquetasService.Plata(I.Precio) : "";

    [ObservableProperty] private bool _marcada;
    [ObservableProperty] private string _copiasTxt = "1";

    /// <summary>Copias reales: 0 si lo escrito no es un número válido o si no hay nada escrito;
    /// como mucho 500.</summary>
    public int Copias => int.TryParse(CopiasTxt.Trim(), out var n) ? Math.Clamp(n, 0, 500) : 0;

    /// <summary>Cuántas etiquetas saldrán: una fila marcada saca al menos 1, aunque la caja
    /// quede en 0 o vacía; una fila sin marcar devuelve siempre 0, diga lo que diga la caja.</summary>
    public int Cuantas => Marcada ? Math.Max(1, Copias) : 0;

    /// <summary>Lo asigna el padre para suscribirse a los cambios.</summary>
    public Action<EtqItemFila>? AlCambiar { get; set; }
    partial void OnMarcadaChanged(bool value) => AlCambiar?.Invoke(this);

    /// <summary>Escribir una cantidad positiva en una fila sin marcar la marca sola, siempre que el
    /// padre ya esté suscrito; lo ya marcado se queda como estaba.</summary>
    partial void OnCopiasTxtChanged(string value)
    {
        // Setting Marcada raises OnMarcadaChanged, which already calls AlCambiar, so the else
        // branch avoids notifying the parent twice for one edit. With no subscriber yet, the row
        // is never auto-ticked, so filling rows before wiring them up leaves their marks
        // untouched.
        if (AlCambiar != null && Copias > 0 && !Marcada) Marcada = true;
        else AlCambiar?.Invoke(this);
    }
}
