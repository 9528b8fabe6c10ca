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
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// El Pareto (ParetoVista) en Industria › Paradas y OEE y en Calidad › Análisis: con paradas
/// y no conformidades anotadas por los servicios, pinta las barras (azul) y la línea acumulada (naranja);
/// sin datos, solo el aviso en gris.
/// </summary>
[Collection("Db")]
public class ParetoTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-pareto-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    /// <summary>Muestra la vista, captura un cuadro y cuenta, dentro del Pareto, los puntos azules de
    /// las barras, los naranjos de la línea y los que no son del fondo.</summary>
    private static (int Azul, int Naranjo, int Tinta) Pintado(Control vista)
    {
        var ventana = new Window { Content = vista, Width = 1280, Height = 1400 };
        ventana.Show();
        var cuadro = ventana.CaptureRenderedFrame()!;
        using var fb = cuadro.Lock();
        var px = new byte[fb.RowBytes * fb.Size.Height];
        Marshal.Copy(fb.Address, px, 0, px.Length);
        var pv = ventana.GetVisualDescendants().OfType<ParetoVista>().Single(p => p.IsEffectivelyVisible);
        var o = pv.TranslatePoint(default, ventana)!.Value;
        int x0 = (int)o.X, y0 = (int)o.Y, azul = 0, naranjo = 0, tinta = 0, fondo = y0 * fb.RowBytes + x0 * 4;
        for (var y = y0; y < Math.Min(fb.Size.Height, y0 + (int)pv.Bounds.Height); y++)
            for (var x = x0; x < Math.Min(fb.Size.Width, x0 + (int)pv.Bounds.Width); x++)
            {
                var i = y * fb.RowBytes + x * 4;
                int r = px[i], g = px[i + 1], b = px[i + 2];
                if (b > r + 80 && g > r + 40) azul++;
                if (r > b + 120 && g > b + 40) naranjo++;
                if (Math.Abs(r - px[fondo]) + Math.Abs(g - px[fondo + 1]) + Math.Abs(b - px[fondo + 2]) > 60) tinta++;
            }
        ventana.Close();
        return (azul, naranjo, tinta);
    }

    [AvaloniaFact]
    public void Oee_ParetoDeParadas_PintaBarrasYAcumulado_YSinParadasElAviso()
    {
        BaseNueva();
        var (centro, err) = IndustriaService.GuardarCentro(null, "Inyectora", "MAQUINA", 8, 5, 10000, "#2E86C1");
        Assert.Null(err);
        var vacio = Pintado(new OeeView { DataContext = new OeeViewModel() });
        Assert.True(vacio.Tinta > 50 && vacio.Azul == 0 && vacio.Naranjo == 0, $"vacío: {vacio}");

        var hoy = DateTime.Today.AddHours(8);
        Assert.Null(IndustriaService.RegistrarParada(centro, hoy, hoy.AddMinutes(60), "Falla mecánica"));
        Assert.Null(IndustriaService.RegistrarParada(centro, hoy.AddHours(2), hoy.AddHours(2).AddMinutes(30), "Falla eléctrica"));
        var con = Pintado(new OeeView { DataContext = new OeeViewModel() });
        Assert.True(con.Azul > 2000 && con.Naranjo > 100, $"con paradas: {con}");
    }

    [AvaloniaFact]
    public void Calidad_ParetoDeNoConformidades_PintaBarrasYAcumulado()
    {
        BaseNueva();
        Assert.Null(CalidadService.GuardarNoConformidad(null, null, null, null, "Rebaba", "", 6, "REPROCESO"));
        Assert.Null(CalidadService.GuardarNoConformidad(null, null, null, null, "Color fuera de tono", "", 2, "MERMA"));
        var con = Pintado(new CalidadView { DataContext = new CalidadViewModel { Pestania = 3, ParetoPorCantidad = true } });
        Assert.True(con.Azul > 2000 && con.Naranjo > 100, $"con no conformidades: {con}");
    }
}
