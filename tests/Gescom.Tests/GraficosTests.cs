using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Los gráficos (LienzoGrafico): con datos anotados por los servicios del programa, la
/// pantalla abierta por su view model pinta cada gráfico (columnas, agrupadas y apiladas, líneas,
/// barras horizontales, torta, línea de referencia, leyenda) y la punta dice el dato bajo el mouse.
/// </summary>
[Collection("Db")]
public class GraficosTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-graf-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    /// <summary>Boletas de hoy por el camino de la venta (VentaService), una por precio.</summary>
    private static void Vender(params double[] precios)
    {
        long producto;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, manejainventario, activo) VALUES ('P-1', 'Pan', 1000, 0, 1)");
            producto = Db.LastInsertId(cn);
        }
        foreach (var p in precios)
            Assert.Null(VentaService.Finalizar([new LineaVenta { ProductoId = producto, Nombre = "Pan", Cantidad = 1, PrecioUnitario = p }],
                "BOLETA", "", 1, "EFECTIVO", 0, "", "", exigirCaja: false).Error);
    }

    /// <summary>Muestra el view model (el ViewLocator halla su vista), captura un cuadro y da, por cada
    /// gráfico a la vista, cuántos puntos de color pintó (y de ellos en sus 3 filas de arriba) y cuántos distintos del fondo.</summary>
    private static (Window Ventana, List<(LienzoGrafico Lienzo, int Color, int Tope, int Tinta)> Graficos) Mostrar(object vm, int alto = 800)
    {
        var ventana = new Window { Content = vm, Width = 1280, Height = alto };
        ventana.Show();
        var cuadro = ventana.CaptureRenderedFrame()!;
        using var fb = cuadro.Lock();
        var px = new byte[fb.RowBytes * fb.Size.Height];
        Marshal.Copy(fb.Address, px, 0, px.Length);
        var graficos = new List<(LienzoGrafico, int, int, int)>();
        foreach (var l in ventana.GetVisualDescendants().OfType<LienzoGrafico>().Where(l => l.IsEffectivelyVisible && l.Bounds.Height > 0))
        {
            var o = l.TranslatePoint(default, ventana)!.Value;
            int x0 = (int)o.X, y0 = (int)o.Y, x1 = Math.Min(fb.Size.Width, (int)(o.X + l.Bounds.Width)), y1 = Math.Min(fb.Size.Height, (int)(o.Y + l.Bounds.Height));
            if (y0 >= y1) continue;
            int color = 0, tope = 0, tinta = 0, fondo = y0 * fb.RowBytes + x0 * 4;
            for (var y = y0; y < y1; y++)
                for (var x = x0; x < x1; x++)
                {
                    var i = y * fb.RowBytes + x * 4;
                    int b = px[i], g = px[i + 1], r = px[i + 2];
                    if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 60) { color++; if (y < y0 + 3) tope++; }
                    if (Math.Abs(r - px[fondo + 2]) + Math.Abs(g - px[fondo + 1]) + Math.Abs(b - px[fondo]) > 60) tinta++;
                }
            graficos.Add((l, color, tope, tinta));
        }
        return (ventana, graficos);
    }

    /// <summary>Reportes › Ranking días y horas (J147): sin ventas dice «Sin datos para mostrar»;
    /// con ventas pinta las columnas de cada día y hora, y la punta dice el total del día.</summary>
    [AvaloniaFact]
    public void RankingDias_PintaLasColumnas_ConSuPunta_YSinVentasDiceSinDatos()
    {
        BaseNueva();
        var (ventana, graficos) = Mostrar(new ReporteRankingDiasViewModel(), 1100);
        Assert.Equal(2, graficos.Count);
        Assert.All(graficos, g => Assert.True(g.Tinta > 100 && g.Color < 200, $"vacío: {g.Color} de color, {g.Tinta} de tinta"));
        ventana.Close();

        Vender(25000, 500);
        (ventana, graficos) = Mostrar(new ReporteRankingDiasViewModel(), 1100);
        Assert.All(graficos, g => Assert.True(g.Color > 1000, $"{g.Lienzo.Fuente?.Titulo}: {g.Color} puntos de color"));
        // Solo el día de hoy tiene ventas: su columna va al centro del gráfico.
        var dia = graficos[0].Lienzo;
        ventana.MouseMove(dia.TranslatePoint(new Point(dia.Bounds.Width / 2, dia.Bounds.Height / 2), ventana)!.Value);
        Assert.Contains("25.500", ToolTip.GetTip(dia) as string);
        ventana.Close();
    }

    /// <summary>Reportes › Resumen General (J129: líneas, columnas, tortas, leyendas), Comparativa
    /// anual (columnas agrupadas) y Auditoría interna › Gráficos (columnas apiladas, barras
    /// horizontales, líneas, línea de referencia), con ventas y una compra anotadas.</summary>
    [AvaloniaFact]
    public void Reportes_PintanLineasTortasYColumnasAgrupadasYApiladas()
    {
        BaseNueva();
        Vender(25000, 500);
        Assert.Null(CompraService.Guardar(DateTime.Today.ToString("yyyy-MM-dd"), "11111111-1", "Proveedor Uno", "Factura Electrónica",
            "10", "PAGADO", "EFECTIVO", "", [new LineaCompra { Descripcion = "Harina", Cantidad = 1, NetoUnitario = 8000 }]).error);
        foreach (var (vm, cuantos) in new (object, int)[]
                 { (new ReporteResumenGeneralViewModel(), 7), (new ReporteComparativaAnualViewModel(), 1), (new ReporteAuditoriaInternaViewModel { Pestania = 4 }, 5) })
        {
            var (ventana, graficos) = Mostrar(vm, 2400);
            var conDatos = graficos.Where(g => g.Lienzo.Fuente?.HayDatos == true).ToList();
            Assert.True(conDatos.Count >= cuantos, $"{vm.GetType().Name}: {conDatos.Count} gráficos con datos");
            Assert.All(conDatos, g => Assert.True(g.Color > 500, $"{vm.GetType().Name} {g.Lienzo.Fuente!.Tipo}: {g.Color} puntos de color"));
            ventana.Close();
        }
    }

    /// <summary>Industria › Costo de la calidad: las columnas apiladas por mes (con su leyenda abajo)
    /// y las barras horizontales del Pareto de las fallas, con costos anotados.</summary>
    [AvaloniaFact]
    public void CostoCalidad_PintaColumnasApiladasYBarrasHorizontales()
    {
        BaseNueva();
        Assert.Null(CostoCalidadService.Anotar(null, DateTime.Today, CostoCalidadService.Prevencion, "Capacitación en BPM", 40000, ""));
        Assert.Null(CostoCalidadService.Anotar(null, DateTime.Today, CostoCalidadService.Interna, "Reproceso de tapas", 90000, ""));
        Assert.Null(CostoCalidadService.Anotar(null, DateTime.Today, CostoCalidadService.Externa, "Flete de devolución", 30000, ""));
        var (ventana, graficos) = Mostrar(new CostoCalidadViewModel(), 1400);
        Assert.Equal(2, graficos.Count);
        Assert.All(graficos, g => Assert.True(g.Color > 1000, $"{g.Lienzo.Fuente?.Tipo}: {g.Color} puntos de color"));
        // La pila de $160.000 entra en la escala: no se sale por arriba del gráfico.
        Assert.Equal(0, graficos[0].Tope);
        ventana.Close();
    }
}
