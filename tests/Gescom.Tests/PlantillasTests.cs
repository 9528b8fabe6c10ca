using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Las plantillas de fila que venían vacías: el catálogo, la columna «Acciones»
/// de las tablas de configuración, el mes del S&amp;OP, las fichas del detalle y los avisos de los
/// asientos se ven, y los botones de cada fila hacen lo que hace su comando.
/// </summary>
[Collection("Db")]
public class PlantillasTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-plant-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static Window Mostrar(Control vista, object vm)
    {
        vista.DataContext = vm;
        var w = new Window { Width = 1400, Height = 900, Content = vista };
        w.Show();
        return w;
    }

    /// <summary>Si el cuadro pintado muestra un texto que empieza así.</summary>
    private static bool Se(Window w, string texto)
    {
        Assert.NotNull(w.CaptureRenderedFrame());
        return w.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text?.StartsWith(texto) == true && t.IsEffectivelyVisible);
    }

    /// <summary>El botón de la fila (por su tip o su texto) hace lo que el clic: su comando con su parámetro.</summary>
    private static void Pulsar(Window w, object fila, string boton)
    {
        w.UpdateLayout();
        var b = w.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext == fila && b.IsEffectivelyVisible
            && (Equals(ToolTip.GetTip(b), boton) || (b.Content as TextBlock)?.Text == boton));
        Assert.True(b.Command!.CanExecute(b.CommandParameter));
        b.Command.Execute(b.CommandParameter);
    }

    private static long Escalar(string sql)
    {
        using var cn = Db.Open();
        return Db.Scalar<long>(cn, sql);
    }

    [AvaloniaFact] // J016
    public async Task Catalogo_MuestraLasSubcategoriasYLosProductosConSuPrecio()
    {
        BaseNueva();
        using (var cn = Db.Open())
            foreach (var (sub, cod, nom, precio) in new[] { ("Fijaciones", "P-700", "Tornillo 6x1", 50), ("Tuercas", "P-800", "Tuerca M8", 120) })
            {
                Db.Execute(cn, "INSERT INTO subcategorias (nombre) VALUES ($s)", ("$s", sub));
                Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, manejainventario, activo, subcategoria_id) VALUES ($c, $n, $p, 0, 1, $s)",
                    ("$c", cod), ("$n", nom), ("$p", precio), ("$s", Db.LastInsertId(cn)));
            }
        var vm = new CatalogoProductosViewModel { FotoTodos = true };
        var w = Mostrar(new CatalogoProductosView(), vm);

        Assert.True(Se(w, "Fijaciones") && Se(w, "Tuercas"));
        foreach (var c in w.GetVisualDescendants().OfType<CheckBox>()) c.IsChecked = true;   // se marcan en pantalla
        await vm.FiltrarCommand.ExecuteAsync(null);

        Assert.Equal(2, vm.Total);
        Assert.True(Se(w, "Tornillo 6x1") && Se(w, "Código: P-800") && Se(w, CatalogoProductosViewModel.PrecioCL(120)));
        w.Close();
    }

    [AvaloniaFact] // J162, J163, J166, J170, J171, S&OP
    public void BotonesDeFila_EditanYActivanDesdeLaFila()
    {
        BaseNueva();
        var lp = new ListasPrecioViewModel();
        lp.NuevaCommand.Execute(null); lp.EditNombre = "Mayorista"; lp.GuardarCommand.Execute(null);
        var w = Mostrar(new ListasPrecioView(), lp);
        Pulsar(w, lp.Listas.Single(l => l.Nombre == "Mayorista"), "Editar");
        Assert.True(lp.ModalAbierto && lp.EditNombre == "Mayorista");
        lp.EditNombre = "Mayorista grande"; lp.GuardarCommand.Execute(null);
        Pulsar(w, lp.Listas.Single(l => l.Nombre == "Mayorista grande"), "Activar / desactivar");
        Assert.Equal(0, Escalar("SELECT activo FROM listas_precio WHERE nombre = 'Mayorista grande'"));
        Assert.True(Se(w, "DESACTIVADA"));
        w.Close();

        var su = new SucursalesViewModel();
        su.NuevaCommand.Execute(null); su.EditNombre = "Sucursal Norte"; su.GuardarCommand.Execute(null);
        w = Mostrar(new SucursalesView(), su);
        Pulsar(w, su.Sucursales.Single(s => s.Nombre == "Sucursal Norte"), "Editar");
        Assert.Equal("Sucursal Norte", su.EditNombre);
        su.EditFono = "22334455"; su.GuardarCommand.Execute(null);
        Pulsar(w, su.Sucursales.Single(s => s.Nombre == "Sucursal Norte"), "Activar / desactivar");
        Assert.True(Se(w, "22334455") && Se(w, "INACTIVO"), su.Estado);
        w.Close();

        var co = new ComunasViewModel();
        co.NuevaCommand.Execute(null); co.EditComuna = "Curacautín"; co.GuardarCommand.Execute(null);
        co.Buscar = "Curacaut";
        w = Mostrar(new ComunasView(), co);
        Pulsar(w, co.Comunas.Single(), "Editar");
        Assert.Equal("Curacautín", co.EditComuna);
        co.EditComuna = "Curacautín Alto"; co.GuardarCommand.Execute(null);
        Pulsar(w, co.Comunas.Single(), "Activar / desactivar");
        Assert.Equal(0, Escalar("SELECT activo FROM comunas WHERE comuna = 'Curacautín Alto'"));
        Assert.True(Se(w, "Curacautín Alto") && Se(w, "DESACTIVADO"));
        w.Close();

        var mp = new MediosDePagoViewModel();
        w = Mostrar(new MediosDePagoView(), mp);
        Pulsar(w, mp.Medios.Single(m => m.Id == 1), "Activar / desactivar");
        Assert.Equal(0, Escalar("SELECT activado FROM medios_de_pago WHERE id = 1"));
        w.Close();

        var ot = new ConfigOtViewModel();
        ot.NuevoCommand.Execute(null); ot.ParNombre = "Garantía"; ot.GuardarCommand.Execute(null);
        w = Mostrar(new ConfigOtView(), ot);
        Pulsar(w, ot.Parrafos.Single(), "Activar / desactivar");
        Assert.True(Se(w, "DESACTIVADO"));
        Pulsar(w, ot.Parrafos.Single(), "Ver / editar");
        Assert.True(ot.ModalAbierto && ot.ParNombre == "Garantía");
        w.Close();

        long banca, tabla;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo) VALUES ('BANCA', 'Banca', 1), ('TABLA', 'Tabla', 1)");
            tabla = Db.LastInsertId(cn); banca = tabla - 1;
        }
        Assert.Null(ProduccionService.GuardarReceta(null, banca, "", true, new[] { (tabla, 2.0, (string?)null) }).Error);
        var sop = new SopViewModel();
        w = Mostrar(new SopView(), sop);
        Pulsar(w, sop.Meses.First(m => m.Editable), "Cambiar");
        Assert.True(sop.MesAbierto && Se(w, "Vacío = lo automático"), sop.Estado);
        w.Close();
    }

    [AvaloniaFact] // J095 y el detalle de los tableros
    public void AvisosYFichas_MuestranSuTexto()
    {
        BaseNueva();
        var asientos = new AsientosProduccionViewModel();
        asientos.CalcularCommand.Execute(null);
        var w = Mostrar(new AsientosProduccionView(), asientos);
        Assert.True(Se(w, "• Las mermas se rebajan de materias primas"));
        w.Close();

        var detalle = new DetalleWidget
        {
            Titulo = "Taller",
            Fichas = { FichaWidget.Hacer("4 h", "Horas", "IconReloj", "ambar") },
            Items = { new ItemDetalle { Titulo = "Mesa", Chips = { new ChipDetalle("Urgente", "rojo") } } },
        };
        w = Mostrar(new PanelDetalle(), detalle);
        Assert.True(Se(w, "4 h") && Se(w, "Horas") && Se(w, "Urgente"));
        w.Close();
    }
}
