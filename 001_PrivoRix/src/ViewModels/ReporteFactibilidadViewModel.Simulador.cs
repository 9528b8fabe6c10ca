using System.Collections.ObjectModel;
using System.Globalization;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// El cálculo del simulador de escenarios y las barras de la serie mensual, que el reporte nombra
// (SimCalc, LlenarBarras).
public partial class ReporteFactibilidadViewModel
{
    /// <summary>
    /// Recalcula el escenario: costo, otros costos y precio (con IVA) más el despacho propio, todo
    /// llevado a neto. Da el margen por unidad, el del viaje, las unidades mínimas y el veredicto
    /// contra el margen mínimo del Evaluador.
    /// </summary>
    private void SimCalc()
    {
        double costo = FxFmt.Leer(SCosto), otros = FxFmt.Leer(SOtros), precio = FxFmt.Leer(SPrecio);
        var (on, porUd, falta, litros, costoViaje, udsViaje) = Despacho();

        if (!on) { SDespInfo = "Sin despacho propio."; SDespInfoFuerte = ""; }
        else if (falta) { SDespInfo = "Completa km y precio del litro."; SDespInfoFuerte = ""; }
        else
        {
            SDespInfo = (litros > 0 ? FxFmt.Num(litros, 1) + " L por viaje" : "Solo peajes") + " · ";
            SDespInfoFuerte = FxFmt.Plata(costoViaje) + " por viaje";
        }

        double precioNeto = precio / _ivaDiv, costoNeto = (costo + otros) / _ivaDiv, despU = porUd / _ivaDiv;
        RDespU = on ? FxFmt.Plata(despU) : "—";
        RDespM = on ? "por unidad, en neto" : "movilización propia";

        if (precio <= 0 || costo <= 0)
        {
            RMargenU = "—"; RMargenUSigno = ""; RMargenPct = "";
            RViaje = "—"; RViajeSigno = ""; RMinimo = "—"; RMinimoSigno = "";
            RVerdK = "sincosto"; RVerdTxt = "Completa el escenario";
            RVerdDet = "Usa tu margen mínimo del Evaluador; el reparto tiene que pagarse solo.";
            SimVs(double.NaN, precio, costo + otros);
            return;
        }

        double margenU = precioNeto - costoNeto - despU;
        double pct = margenU / precioNeto * 100;
        RMargenU = FxFmt.Plata(margenU);
        RMargenUSigno = margenU >= 0 ? "pos" : "neg";
        RMargenPct = FxFmt.Num(pct, 1) + "% del precio neto";

        if (on)
        {
            double viaje = margenU * udsViaje;
            RViaje = FxFmt.Plata(viaje);
            RViajeSigno = viaje >= 0 ? "pos" : "neg";
            // Unidades que pagan el viaje con el margen antes del despacho.
            double margenSinDesp = precioNeto - costoNeto;
            if (margenSinDesp > 0)
            {
                double minimo = Math.Ceiling(costoViaje / _ivaDiv / margenSinDesp);
                RMinimo = FxFmt.Num(minimo, 0);
                RMinimoSigno = udsViaje >= minimo ? "pos" : "neg";
            }
            else { RMinimo = "—"; RMinimoSigno = "neg"; }
        }
        else { RViaje = "—"; RViajeSigno = ""; RMinimo = "—"; RMinimoSigno = ""; }

        var (minM, _, _) = Criterios();
        if (margenU <= 0)
        { RVerdK = "salir"; RVerdTxt = "Pierde plata"; RVerdDet = "Con este precio y estos costos cada unidad vendida pierde."; }
        else if (pct < minM)
        { RVerdK = "precio"; RVerdTxt = "Bajo tu mínimo"; RVerdDet = $"Deja {FxFmt.Num(pct, 1)}%: menos que tu margen mínimo ({FxFmt.Num(minM, 1)}%)."; }
        else
        { RVerdK = "mantener"; RVerdTxt = "Conviene"; RVerdDet = $"Deja {FxFmt.Num(pct, 1)}%, sobre tu margen mínimo ({FxFmt.Num(minM, 1)}%)."; }

        SimVs(pct, precio, costo + otros);
    }

    /// <summary>El escenario contra lo real del periodo del producto elegido en el reporte.</summary>
    private void SimVs(double pct, double precio, double costo)
    {
        Vs.Clear();
        if (_simProd is { } d)
        {
            Vs.Add(new FxVsFila { Etiqueta = "Precio c/IVA", Real = FxFmt.Plata(d.PrecioPromNeto * _ivaDiv), Escenario = FxFmt.Plata(precio) });
            Vs.Add(new FxVsFila { Etiqueta = "Costo c/IVA", Real = d.D.Costo > 0 ? FxFmt.Plata(d.D.Costo) : "sin registrar", Escenario = FxFmt.Plata(costo) });
            Vs.Add(new FxVsFila { Etiqueta = "Margen", Real = d.MargenTxt, Escenario = double.IsNaN(pct) ? "—" : FxFmt.Num(pct, 1) + "%" });
            VsMensaje = "";
        }
        OnPropertyChanged(nameof(HayVs));
    }

    /// <summary>
    /// Las barras de los últimos 24 meses (los meses sin venta quedan en cero): alto relativo a
    /// las unidades del mejor mes, con el mes y lo vendido en el tip.
    /// </summary>
    private static void LlenarBarras(ObservableCollection<FxBarra> barras, List<ReporteFactibilidadService.MesSerie> serie)
    {
        barras.Clear();
        var porMes = serie.ToDictionary(s => s.Ym);
        var hoy = DateTime.Today;
        var meses = Enumerable.Range(0, 24).Select(i => new DateTime(hoy.Year, hoy.Month, 1).AddMonths(i - 23)).ToList();
        double max = serie.Count > 0 ? serie.Max(s => s.Uds) : 0;
        foreach (var m in meses)
        {
            porMes.TryGetValue(m.ToString("yyyy-MM", CultureInfo.InvariantCulture), out var s);
            double uds = s?.Uds ?? 0;
            barras.Add(new FxBarra
            {
                Alto = max > 0 ? Math.Max(0, uds) / max * 60 : 0,
                Etiqueta = ReportesComprasComun.MesesAbr[m.Month - 1][..1],
                Tip = $"{ReportesComprasComun.MesesAbr[m.Month - 1]} {m.Year}: {FxFmt.Num(uds, 1)} uds · {FxFmt.Plata(s?.Ing ?? 0)}",
                SinCosto = s is not null && s.Ing > 0 && s.IngC < s.Ing,
            });
        }
    }
}
