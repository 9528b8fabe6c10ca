using Microsoft.Data.Sqlite;
using PrivoRix.Services;
using System;
using System.Linq;

namespace PrivoRix.ViewModels;

// Miembros que sus llamadores usan y no estaban en ninguna pieza.
public partial class GestionTerrenoViewModel
{
    /// <summary>Lo de serie del formulario de recepción de una guía.</summary>
    private static class Soporte
    {
        /// <summary>La condición con que parte una recepción nueva: la primera de la lista («Conforme»).</summary>
        public static readonly string RecepOtras = TerrenoService.CondicionesGuia[0];
    }

    /// <summary>Tablero del taller: las órdenes abiertas por etapa, las revisiones del período y sus contadores.</summary>
    private void CargarTaller(SqliteConnection cn, DateTime d, DateTime h, long obra)
    {
        var hoy = DateTime.Today;
        var abiertas = Maestranza.Select(m => m.M).Where(m => m.Abierta).ToList();
        EtapasResumen.Clear();
        foreach (var e in TerrenoService.EtapasTaller)
        {
            var en = abiertas.Where(m => m.Etapa == e.Clave).ToList();
            EtapasResumen.Add(new EtapaResumenRow
            {
                Grupo = e.Grupo, Etapa = e.Nombre, EsRevision = e.EsRevision, Ordenes = en.Count,
                Piezas = TerrenoComun.Cant(en.Sum(m => m.Pedido)),
                Lista = string.Join(", ", en.OrderBy(m => m.Numero).Select(m => "OM " + m.Numero)),
                Atrasadas = en.Count(m => m.Atrasada(hoy)),
                MasAntigua = en.Count == 0 ? "—" : en.Max(m => m.DiasEnEtapa(hoy)) + " días",
            });
        }
        KMzRevision = abiertas.Count(m => TerrenoService.EtapaDe(m.Etapa)?.EsRevision == true).ToString();
        KMzAtrasadas = abiertas.Count(m => m.Atrasada(hoy)).ToString();
        KMzPorArmar = Maestranza.Count(m => m.M.Estado is "DESPACHADA" or "EN_OBRA").ToString();

        // Las revisiones del período, la más nueva arriba.
        var revs = TerrenoService.Revisiones(cn, d, h, obra);
        RevisionesTaller.Clear();
        foreach (var r in Enumerable.Reverse(revs)) RevisionesTaller.Add(new RevisionTallerRow { R = r });
        int aprobadas = revs.Count(r => r.Aprobada);
        KRvTotal = revs.Count.ToString();
        KRvAprobadas = aprobadas.ToString();
        KRvObservadas = (revs.Count - aprobadas).ToString();
        KRvFotos = revs.Sum(r => r.Fotos).ToString();
    }

    /// <summary>Abre la revisión de una requisición que espera aprobación: sus líneas, todas marcadas para aprobar.</summary>
    public void AbrirRevisionReq(RequisicionRow rq)
    {
        if (!rq.PuedeAprobar) return;
        _revId = rq.Q.Id;
        RevTitulo = $"Requisición N° {rq.Q.Numero}";
        RevSub = (rq.Q.Obra ?? "") + (rq.Q.Solicitante.Length > 0 ? " · pedida por " + rq.Q.Solicitante : "") + " · " + rq.Q.NombreEstado;
        RevBoton = rq.Q.Estado == "EN_GERENCIA" ? "Aprobar lo marcado" : "Aprobar y pasar a gerencia";
        RevObservacion = ""; RevError = "";
        RevItems.Clear();
        foreach (var l in rq.Q.Lineas)
            RevItems.Add(new ItemRevision
            {
                Id = l.Id,
                Material = (l.Codigo.Length > 0 ? l.Codigo + " · " : "") + l.Descripcion,
                CantidadTxt = TerrenoComun.Cant(l.Cantidad) + " " + l.Unidad,
                Obra = l.ObraItem.Length > 0 ? l.ObraItem : rq.Q.Obra ?? "",
                EnBodega = l.Inventariable ? TerrenoComun.Cant(l.EnBodega) : "—",
                EnBodegaFg = !l.Inventariable ? Paleta.Gris : l.EnBodega >= l.Cantidad ? Paleta.Verde : Paleta.Rojo,
                Proveedor = l.Proveedor,
                Obs = l.Obs,
            });
        RevAbierta = true;
    }
}
