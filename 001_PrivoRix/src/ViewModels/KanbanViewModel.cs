using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una tarjeta del tablero, lista para pintar: el color la diferencia sin leer el texto.</summary>
public class TarjetaKanbanRow
{
    public KanbanService.Tarjeta T { get; init; } = null!;
    /// <summary>
    /// Verde, Rojo and Ambar map LLENA, VACIA and any other state; an unknown state shows as
    /// replenishing.
    /// </summary>
    public string Numero => T.Numero.ToString();
    // Verde: llena (en uso o en reserva). Amarillo: reponiéndose. Rojo: se vació — hay que
    // atenderla. Se repite el texto del globo para quien no ubica bien la escala de color.
    public IBrush Fondo => T.Estado switch
    {
        "LLENA"  => Paleta.RellenoVerde,
        "VACIA"  => Paleta.RellenoRojo,
        _        => Paleta.RellenoAmbar,
    };
    public string Ayuda => T.Estado switch
    {
        "LLENA"  => $"Tarjeta {T.Numero}: llena (en uso o en bodega)",
        "VACIA"  => $"Tarjeta {T.Numero}: se vació el {T.Desde:dd-MM HH:mm}, falta reponer",
        _        => $"Tarjeta {T.Numero}: reponiéndose" + (T.OrdenNumero is { } o ? $" (orden N° {o})" : T.OcNumero is { } c ? $" (orden de compra N° {c})" : ""),
    };
}

/// <summary>Un lazo, con sus tarjetas y un resumen listo para pintar.</summary>
public class LazoKanbanRow
{
    public KanbanService.Lazo L { get; init; } = null!;

    public string Nombre => L.Nombre;
    public string Detalle =>
        $"{(L.Origen == "FABRICAR" ? "Se fabrica" : "Se compra")} · {L.Tarjetas} contenedores de {L.Cantidad.ToString("#,##0.###", InvComun.Cl)} {L.Unidad}".TrimEnd()
        + ", cada uno con su tarjeta"
        + (L.Ubicacion.Length > 0 ? " · " + L.Ubicacion : "")
        + (L.Activo ? "" : " · DESACTIVADO");
    // Marca el origen sin leer: fabricar —verde— / comprar —azul—.
    public IBrush OrigenFg => L.Origen == "FABRICAR" ? Paleta.Verde : Paleta.Azul;
    /// <summary>
    /// A new list of wrappers is built on every read, so the returned rows are not the same
    /// instances across calls.
    /// </summary>
    public IReadOnlyList<TarjetaKanbanRow> Tarjetas => L.Estados.Select(t => new TarjetaKanbanRow { T = t }).ToList();

    public string Resumen => $"{L.Llenas} llenas · {L.Vacias} vacías · {L.EnCurso} reponiéndose";
    /// <summary>
    /// Critical wins over empty cards: red when Critico, amber when some cards are empty, green
    /// otherwise.
    /// </summary>
    public IBrush ResumenFg => L.Critico ? Paleta.Rojo : L.Vacias > 0 ? Paleta.Ambar : Paleta.Verde;
    /// <summary>Hay tarjetas vacías: se ofrece reponer (o cerrar la reposición que ya salió).</summary>
    public bool HayVacias => L.Vacias > 0;
    /// <summary>Hay llenas libres con que suplir a la producción sin esperar a la reposición.</summary>
    public bool HayLlenas => L.Activo && L.Llenas > 0;
    public string ReponerTxt
    {
        get
        {
            // Amount to replenish is empty containers times the quantity per container. Example: 3
            // empty of 12.5 kg gives "Pedir 37,5 kg (3 contenedores vacíos)".
            double afabricar = L.Vacias * L.Cantidad;
            string verbo = L.Origen == "FABRICAR" ? "Fabricar" : "Pedir";
            string desc = $"{verbo} {afabricar.ToString("#,##0.###", InvComun.Cl)} {L.Unidad}".TrimEnd();
            return desc + $" ({L.Vacias} {(L.Vacias == 1 ? "contenedor vacío" : "contenedores vacíos")})";
        }
    }
}
