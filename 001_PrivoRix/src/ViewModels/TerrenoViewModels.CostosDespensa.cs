using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Styling;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System.Text.Json;
using System.Text.Encodings.Web;
using Microsoft.Win32;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using System.Net.Http;
using System.Net.Sockets;


namespace PrivoRix.ViewModels;

// Filas de las pestañas Costos por obra y Despensa de la app terreno.
// Mismo criterio que el resto de las filas de la
// casa: clases planas con texto ya formateado para que no se calcule en
// cada celda; colores sólo para el estado y el margen.

/// <summary>Una fila del consolidado de costos por obra, con el texto de cada
/// columna ya formateado (pesos, porcentaje).</summary>
public class CostoObraRow
{
    /// <summary>
    /// Must be set at construction; every property dereferences it.
    /// </summary>
    public TerrenoService.CostoObra C { get; init; } = null!;

    public string Obra => C.Obra.Rotulo;
    public string Cliente => C.Obra.Cliente.Length > 0 ? C.Obra.Cliente : "—";

    public double Contrato => C.Contrato;
    /// <summary>
    /// A zero or negative contract shows a dash, while Contrato keeps the raw number.
    /// </summary>
    public string ContratoTxt => C.Contrato > 0 ? TerrenoComun.Pesos(C.Contrato) : "—";

    public double Materiales => C.Materiales;
    public string MaterialesTxt => TerrenoComun.Pesos(C.Materiales);

    public double ManoObra => C.ManoObra;
    public string ManoObraTxt => TerrenoComun.Pesos(C.ManoObra);

    public double Horas => C.Horas;
    public string HorasTxt => TerrenoComun.Horas(C.Horas);

    public double Otros => C.OtrosGastos;
    public string OtrosTxt => TerrenoComun.Pesos(C.OtrosGastos);

    public double Maestranza => C.Maestranza;
    public string MaestranzaTxt => TerrenoComun.Pesos(C.Maestranza);

    public double Movilizacion => C.Movilizacion;
    public string MovilizacionTxt => TerrenoComun.Pesos(C.Movilizacion);

    public double Total => C.Total;
    public string TotalTxt => TerrenoComun.Pesos(C.Total);

    /// <summary>Margen sobre contrato: el peso y, entre paréntesis, el
    /// porcentaje. «—» cuando la obra no tiene contrato (el margen no existe).</summary>
    public double Margen => C.Margen;
    /// <summary>
    /// A missing MargenPct leaves only the peso amount with no parenthesis. Without a contract
    /// (zero or negative) the whole cell is a dash, even when a margin value exists.
    /// </summary>
    public string MargenTxt =>
        C.Contrato > 0
            ? TerrenoComun.Pesos(C.Margen)
              + (C.MargenPct is double p ? $"  ({p.ToString("0.0", InvComun.Cl)} %)" : "")
            : "—";
    /// <summary>
    /// With a contract, a zero margin counts as green; only a strictly negative margin is red. With
    /// no contract the colour is gray whatever the margin's sign.
    /// </summary>
    public IBrush MargenFg => C.Contrato > 0
        ? (C.Margen < 0 ? Paleta.Rojo : Paleta.Verde)
        : Paleta.Gris;

    /// <summary>Avance (%, 0-100) para la barra de progreso de la fila.</summary>
    public double Avance => C.AvancePct;
    /// <summary>
    /// The value is shown as given, with one decimal; it is not clamped to 0-100 here.
    /// </summary>
    public string AvanceTxt => C.AvancePct.ToString("0.0", InvComun.Cl) + " %";
}

/// <summary>Una fila de la despensa: una guía de despacho, con el detalle de
/// los materiales apilado en una columna. El neto sólo se muestra con
/// VER_COSTOS; sin el permiso la columna queda en blanco.</summary>
public class GuiaDespensaRow
{
    /// <summary>
    /// Must be set at construction; every property dereferences it.
    /// </summary>
    public TerrenoService.Guia G { get; init; } = null!;
    /// <summary>Si el cajero puede ver costos, montos y márgenes:
    /// sin VER_COSTOS la celda del Neto queda en blanco.</summary>
    public bool VerCostos { get; init; }
    /// <summary>Cuántos retiros piden esta guía.</summary>
    public int RetirosEnlazados { get; init; }

    public long Numero => G.Numero;
    public string NumeroTxt => "N° " + G.Numero;
    public DateTime Fecha => G.Fecha;
    public string FechaTxt => G.Fecha.ToString("dd-MM-yyyy");
    public string Obra => G.Obra.Length > 0 ? G.Obra : "—";
    public string Retiro => G.Transportista.Length > 0   // el campo sigue siendo Transportista por compatibilidad: guarda el retiro
        ? G.Transportista
        : "—";
    public string Motivo => G.Motivo;
    /// <summary>
    /// Trim drops the stray space when the quantity or the description text is empty. A guide with
    /// no lines yields an empty string.
    /// </summary>
    public string Materiales => string.Join(" · ", G.Lineas.Select(l =>
                                   (TerrenoComun.Cant(l.Cantidad) + " " + l.Descripcion).Trim()));
    public int Lineas => G.Lineas.Count;
    public double Neto => G.Neto;
    public string NetoTxt => VerCostos ? TerrenoComun.Pesos(G.Neto) : "—";

    /// <summary>
    /// Annulment is checked first, so an annulled guide reads ANULADA even if it was received. An
    /// unreceived guide reads EMITIDA whatever its condition holds.
    /// </summary>
    public string Estado => G.Anulada ? "ANULADA"
                          : !G.Recibida ? "EMITIDA"
                          : G.CondicionTexto.ToUpperInvariant();
    /// <summary>
    /// Only an exact, case-sensitive "RECHAZADA" turns red. Every other live guide, including
    /// unreceived EMITIDA ones, shows green.
    /// </summary>
    public IBrush EstadoFg => G.Anulada ? Paleta.Gris
                            : G.Condicion == "RECHAZADA" ? Paleta.Rojo
                            : Paleta.Verde;
    /// <summary>
    /// The background follows the same order and comparison as EstadoFg, so text and fill always
    /// match.
    /// </summary>
    public IBrush EstadoBg => G.Anulada ? Paleta.FondoGris
                            : G.Condicion == "RECHAZADA" ? Paleta.FondoRojo
                            : Paleta.FondoVerde;
}
