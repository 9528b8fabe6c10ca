using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila de la lista de CENTROS DE TRABAJO para mostrar (el modelo nunca se muestra tal cual).</summary>
public class CentroRow
{
    /// <summary>
    /// Every other member reads through this centre, so it must be set on creation; the
    /// null-forgiving default only silences the compiler.
    /// </summary>
    public IndustriaService.Centro C { get; init; } = null!;
    public string Nombre => C.Nombre;
    public string Tipo => C.TipoTxt;
    /// <summary>
    /// Outside centres show supplier and lead time instead of hours; the lead-time part is dropped
    /// when the days are zero or less, e.g. "sin proveedor habitual".
    /// </summary>
    public string Jornada => C.EsExterno
        ? (C.Proveedor.Length > 0 ? C.Proveedor : "sin proveedor habitual") + (C.DiasExterno > 0 ? $" · demora {C.DiasExterno} día(s)" : "")
        : $"{C.HorasDia.ToString("0.#", InvComun.Cl)} h × {C.DiasSemana} días = {C.HorasSemana.ToString("0.#", InvComun.Cl)} h/semana";
    /// <summary>
    /// A cost of zero or less shows a dash rather than "$0", per shipment for outside centres and
    /// per hour in-house.
    /// </summary>
    public string CostoTxt => C.EsExterno
        ? (C.CostoExterno > 0 ? "$" + InvComun.N0(C.CostoExterno) + " / envío" : "—")
        : (C.CostoHora > 0 ? "$" + InvComun.N0(C.CostoHora) + " / hora" : "—");
    public IReadOnlyList<string> Etapas { get; init; } = Array.Empty<string>();
    public string EtapasTxt => Etapas.Count == 0 ? "ninguna etapa" : string.Join(", ", Etapas);
    public string Estado => C.Activo ? "Activo" : "Inactivo";
    public IBrush EstadoFg => C.Activo ? Paleta.Verde : Paleta.Gris;
    // --- para dibujar la lista como tarjetas (icono + color por centro) ---
    public IBrush Pincel => IconoEtapaGeo.Pincel(C.Color);
    /// <summary>
    /// Any type other than the two known ones falls back to the generic options icon.
    /// </summary>
    public StreamGeometry Icono => IconoEtapaGeo.De(C.Tipo switch { "PUESTO" => "IconPersonasLista", "EXTERNO" => "IconCamion", _ => "IconOpciones" });
    public IBrush Fondo => IconoEtapaGeo.Pincel(C.Color, 0.16);       // el mismo color, suave (16 %)
    /// <summary>Lo principal: las horas a la semana (o los días de demora del que hace afuera).</summary>
    public string Grande => C.EsExterno
        ? (C.DiasExterno > 0 ? (C.DiasExterno == 1 ? "1 día" : $"{C.DiasExterno} días") : "—")
        : C.HorasSemana.ToString("0.#", InvComun.Cl) + " h";
    public string GrandeTexto => C.EsExterno
        ? "de demora" + (C.Proveedor.Length > 0 ? " · lo hace " + C.Proveedor : "")
        : $"por semana · {C.HorasDia.ToString("0.#", InvComun.Cl)} h × {C.DiasSemana} días";
    /// <summary>
    /// Inactive centres stay listed but faded.
    /// </summary>
    public double Opacidad => C.Activo ? 1.0 : 0.55;
    public bool EsInactivo => !C.Activo;
    public bool SinEtapas => Etapas.Count == 0;
}
