using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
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
/// Pantallas que calculaban bien y no lo mostraban: con datos entrados por
/// los servicios del programa, lo que la pantalla dibuja.
/// </summary>
[Collection("Db")]
public class PantallasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-pant-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    /// <summary>La vista con su view model en una ventana, con un cuadro dibujado.</summary>
    private static Window Mostrar(Control vista, object vm, int ancho = 1280)
    {
        vista.DataContext = vm;
        var ventana = new Window { Width = ancho, Height = 720, Content = vista };
        ventana.Show();
        Assert.NotNull(ventana.CaptureRenderedFrame());
        return ventana;
    }

    /// <summary>Los textos que se ven (con sus Run juntos).</summary>
    private static List<TextBlock> Visibles(Visual v) =>
        v.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && t.Bounds.Width > 0).ToList();

    private static string Texto(TextBlock t) => t.Inlines is { Count: > 0 } i ? i.Text ?? "" : t.Text ?? "";

    [AvaloniaFact] // J015
    public void Predictor_LaFilaMuestraLosProductosQueTocaPedir()
    {
        BaseNueva();
        long cli, prod;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO clientes (razon_social, rut, estado) VALUES ('Ferretería Uno', '11.111.111-1', 'Activo')");
            cli = Db.LastInsertId(cn);
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, manejainventario, activo) VALUES ('T-1', 'Tuerca beta', 1000, 0, 1)");
            prod = Db.LastInsertId(cn);
        }
        for (int i = 5; i >= 1; i--)   // cada 10 días, la última hace 10: le toca pedir
        {
            var r = VentaService.Finalizar([new LineaVenta { ProductoId = prod, Nombre = "Tuerca beta", Cantidad = 1, PrecioUnitario = 1000 }],
                "BOLETA", "", 1, "EFECTIVO", cli, "Ferretería Uno", "11.111.111-1", exigirCaja: false);
            Assert.Null(r.Error);
            using var cn = Db.Open();
            Db.Execute(cn, "UPDATE ventas SET fecha = $f WHERE id = $v", ("$f", DateTime.Today.AddDays(-10 * i).ToString("yyyy-MM-dd 10:00:00")), ("$v", r.VentaId));
        }

        var ventana = Mostrar(new PredictorPedidosView(), new PredictorPedidosViewModel());

        Assert.Contains(Visibles(ventana), t => Texto(t) == "Tuerca beta ×5");
    }

    [AvaloniaFact] // J117, J111
    public void HorasEnObra_SeVenComoInstalacionEnElPanelYEnElResumen()
    {
        BaseNueva();
        var (obra, err) = TerrenoService.GuardarObra(null, "", "Edificio Los Aromos", null, "Av. Central 100", -33.45, -70.66, 120, "A", 10, null, 50_000_000);
        Assert.Null(err);
        var (trab, e2) = TerrenoService.GuardarTrabajador(null, "12.345.678-5", "Pedro Soto", "Maestro", 9000, null, true);
        Assert.Null(e2);
        var ayer = DateTime.Today.AddDays(-1);
        Assert.Null(TerrenoService.MarcarDesdeOficina(trab, obra, "ENTRADA", ayer.AddHours(7), "Olvidó marcar").Error);
        Assert.Null(TerrenoService.MarcarDesdeOficina(trab, obra, "SALIDA", ayer.AddHours(20), "Olvidó marcar").Error);

        var panel = Mostrar(new RendimientoView(), new RendimientoViewModel());
        var tarjeta = Visibles(panel).Single(t => t.Text == "Horas hombre por persona").FindAncestorOfType<Border>()!;
        Assert.Contains(tarjeta.GetVisualDescendants().OfType<LienzoGrafico>(), l => l.IsEffectivelyVisible);

        var gestion = Mostrar(new GestionTerrenoView(), new GestionTerrenoViewModel { Pestania = GestionTerrenoViewModel.PestaniaHorasHombre, Modo = "horas" });
        var textos = Visibles(gestion).Select(Texto).ToList();
        int i = textos.IndexOf("Instalación");
        Assert.True(i >= 0 && textos[i + 1] == "13,0 h", string.Join(" | ", textos));
    }

    [AvaloniaFact] // J084
    public void Energia_LaFilaDelMedidorSeVe_YLosMesesTienenSusColumnas()
    {
        BaseNueva();
        var vm = new EnergiaSeguridadViewModel();
        var ventana = Mostrar(new EnergiaSeguridadView(), vm, 1000);   // ancho del menú abierto
        vm.NuevoMedidorCommand.Execute(null);
        (vm.MCodigo, vm.MNombre, vm.MPrecioTxt) = ("LUZ-1", "Electricidad de la planta", "150");
        foreach (var (dias, valor) in new[] { (-20, "100"), (0, "2000") })
        {
            (vm.LFecha, vm.LValorTxt) = (DateTime.Today.AddDays(dias), valor);
            vm.AnotarLecturaCommand.Execute(null);
        }
        vm.GuardarMedidorCommand.Execute(null);
        Assert.False(vm.MedAbierto, vm.MError);
        Assert.NotNull(ventana.CaptureRenderedFrame());

        // La fila del medidor cabe sobre la barra de la tabla.
        var tabla = ventana.GetVisualDescendants().OfType<DataGrid>().Single(g => g.Name == "TablaMedidores");
        var boton = tabla.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("es-med"));
        var barra = tabla.GetVisualDescendants().OfType<ScrollBar>().Where(b => b.Orientation == Avalonia.Layout.Orientation.Horizontal && b.IsEffectivelyVisible)
            .Select(b => b.TranslatePoint(default, tabla)!.Value.Y).DefaultIfEmpty(tabla.Bounds.Height).Min();
        Assert.True(boton.TranslatePoint(new Point(0, boton.Bounds.Height), tabla)!.Value.Y <= barra, "la barra tapa la fila");
        // Los meses: con su cabecera encima, y cada mes termina antes de la primera cifra.
        double X(Visual v) => v.TranslatePoint(default, ventana)!.Value.X;
        var meses = Visibles(ventana).Where(t => t.DataContext is MesEnergiaRow m && t.Text == m.Mes).ToList();
        Assert.Equal(12, meses.Count);
        Assert.Equal(X(meses[0]), X(Visibles(ventana).Single(t => t.Text == "Mes")));
        Assert.All(meses, m => Assert.True(X(m) + m.TextLayout.Width + 4 <= X(((Grid)m.Parent!).Children[1]), m.Text));
    }
}
