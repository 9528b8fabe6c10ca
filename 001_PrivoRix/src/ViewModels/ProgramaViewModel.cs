/*
 * Display models for a program grid: DiaPrograma gives each day's header, and FilaPrograma rows
 * are either line headers or crews with one CeldaPrograma per day. Each cell holds TarjetaPrograma
 * cards, and ObraLeyenda supplies the colored legend entries. Cards derive their status text,
 * colors, opacity and permissions from the wrapped activity and PuedeEditar. Today's highlight is
 * checked against DateTime.Today on every read.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels;

public class DiaPrograma
{
    public DateTime Fecha { get; init; }
    /// <summary>
    /// Only the first character of the day name formatted with InvComun.Cl is uppercased; the rest
    /// stays as the culture writes it.
    /// </summary>
    public string Nombre => char.ToUpper(Fecha.ToString("dddd", InvComun.Cl)[0]) + Fecha.ToString("dddd", InvComun.Cl)[1..];
    /// <summary>
    /// Day and month as digits, e.g. 7 March gives "07-03".
    /// </summary>
    public string FechaTxt => Fecha.ToString("dd-MM");
    public bool EsHoy => Fecha.Date == DateTime.Today;
    public IBrush Fondo => EsHoy ? Paleta.FondoAzul : Brushes.Transparent;
}

public class TarjetaPrograma
{
    /// <summary>
    /// Must be set by the initializer, since every derived property below dereferences it.
    /// </summary>
    public TerrenoService.ActividadPrograma A { get; init; } = null!;
    public IBrush Color { get; init; } = Brushes.Gray;
    public IBrush Fondo { get; init; } = Brushes.Transparent;
    public bool PuedeEditar { get; init; }

    public string Obra => A.Obra;
    public string Actividad => A.Actividad;
    public string Lugar => A.Lugar;
    public bool TieneLugar => A.Lugar.Length > 0;
    public bool Hecha => A.Hecha;
    public bool Pendiente => !A.Hecha;
    public bool Atrasada => A.Atrasada(DateTime.Today);

    /// <summary>
    /// A done activity shows the first word of HechoPor and the hour; a two-word name done at 14:05
    /// gives "Hecha · firstword 14:05".
    /// </summary>
    public string EstadoTxt => A.Hecha
        ? $"Hecha · {A.HechoPor.Split(' ')[0]} {A.HechoEn:HH:mm}"
        : (Atrasada ? "Atrasada" : "Pendiente");

    public IBrush EstadoFg => A.Hecha ? Paleta.Verde : (Atrasada ? Paleta.Rojo : Paleta.Gris);

    /* Permisos de la tarjeta. */
    public bool PuedeMarcar => PuedeEditar && !A.Hecha;
    public bool PuedeDesmarcar => PuedeEditar && A.Hecha;
    public bool PuedeQuitar => PuedeEditar && !A.Hecha;

    /* Lo hecho se ve atenuado: el avance se nota solo. */
    public double Opacidad => A.Hecha ? 0.62 : 1;

    /// <summary>
    /// True when the activity lists any personnel entries.
    /// </summary>
    public bool CambioPersonal => A.Personal.Count > 0;
}

public class CeldaPrograma
{
    public DateTime Fecha { get; init; }
    public long CuadrillaId { get; init; }
    public List<TarjetaPrograma> Actividades { get; init; } = new();
    public bool PuedeEditar { get; init; }

    public IBrush Fondo => Fecha.Date == DateTime.Today ? Paleta.FondoAzul : Brushes.Transparent;
}

public class FilaPrograma
{
    public bool EsLinea { get; init; }
    public bool EsCuadrilla => !EsLinea;
    public string Linea { get; init; } = "";
    public string Cuadrilla { get; init; } = "";
    public string Maestro { get; init; } = "";
    public string Ayudantes { get; init; } = "";
    public bool TieneAyudantes => Ayudantes.Length > 0;
    /* El maestro de un lado y los ayudantes del otro, en un solo texto. */
    public string Integrantes =>
        string.Join(" · ", new[] { Maestro }.Concat(Ayudantes.Split('\n'))
                                            .Where(x => x.Length > 0));
    public List<CeldaPrograma> Celdas { get; init; } = new();
}

public class ObraLeyenda
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public IBrush Color { get; init; } = Brushes.Gray;
}
