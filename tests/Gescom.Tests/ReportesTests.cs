using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>Los informes (Reportes e Impuestos): cada familia por su view model, sobre una base
/// nueva con unas pocas ventas y compras anotadas directo en las tablas que leen.</summary>
[Collection("Db")]
public partial class ReportesTests
{
    private static readonly DateTime Hoy = DateTime.Today;
    private static readonly int Anio = DateTime.Today.Year;
    /// <summary>Primer día del mes en curso (las ventas de prueba caen en este mes).</summary>
    private static readonly DateTime Dia1 = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>Base nueva y sesión de admin/admin.</summary>
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-reportes-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        var sucursal = Assert.Single(Auth.SucursalesActivas());
        Assert.Null(Auth.Login("admin", "admin", sucursal.Id));
    }

    private static long Insertar(string sql, params (string, object?)[] p)
    {
        using var cn = Db.Open();
        Db.Execute(cn, sql, p);
        return Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
    }

    private static string F(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");

    private static long Cliente(string nombre, string rut = "") =>
        Insertar("INSERT INTO clientes (razon_social, rut) VALUES ($n, $r)", ("$n", nombre), ("$r", rut));

    private static long Producto(string nombre, double precio, double costo) =>
        Insertar("INSERT INTO productos (nombre, codigo, precio_venta, costo, costo_promedio) VALUES ($n, $n, $p, $c, $c)",
            ("$n", nombre), ("$p", precio), ("$c", costo));

    /// <summary>Una venta (boleta) con una línea; adeudado &gt; 0 la deja por cobrar.</summary>
    private static long Venta(DateTime fecha, double total, long? cliente = null, string razon = "",
        long? producto = null, double cantidad = 1, double costo = 0, double adeudado = 0,
        long? medio = null, string estado = "")
    {
        long id = Insertar(@"INSERT INTO ventas (fecha, total, neto, iva, adeudado, estado_pago, id_cliente, razon_social,
                tipo_documento, usuario_id, es_venta, estado_documento, medio_pago_id, sucursal_id, doc_numero, folio)
            VALUES ($f, $t, $n, $t - $n, $a, $ep, $c, $r, 'BOLETA', 1, 1, $e, $m, 1, $d, $d)",
            ("$f", F(fecha)), ("$t", total), ("$n", Math.Round(total / 1.19)), ("$a", adeudado),
            ("$ep", adeudado > 0 ? "DEBE" : "PAGADO"), ("$c", cliente), ("$r", razon), ("$e", estado),
            ("$m", medio), ("$d", "V" + fecha.Ticks % 100000));
        if (producto is long p)
            Insertar(@"INSERT INTO ventas_detalles (venta_id, producto_id, descripcion, cantidad, precio_unitario, costo_unitario, subtotal)
                VALUES ($v, $p, 'x', $q, $pu, $cu, $s)",
                ("$v", id), ("$p", p), ("$q", cantidad), ("$pu", total / cantidad), ("$cu", costo), ("$s", total));
        return id;
    }

    private static long Factura(DateTime fecha, double total, string proveedor = "Proveedor Uno", string rut = "11111111-1",
        long? producto = null, double cantidad = 1, string pago = "PAGADO", double adeudado = 0)
    {
        long id = Insertar(@"INSERT INTO compras_factura (fecha, total, monto_neto, iva, razon_social_prov, rut_proveedor, folio, tipo_doc, pago, adeudado, sucursal_id)
            VALUES ($f, $t, $n, $t - $n, $p, $r, $fo, 'Factura Electrónica', $pg, $a, 1)",
            ("$f", F(fecha)), ("$t", total), ("$n", Math.Round(total / 1.19)), ("$p", proveedor), ("$r", rut),
            ("$fo", "F" + fecha.Ticks % 100000), ("$pg", pago), ("$a", adeudado));
        if (producto is long pr)
            Insertar(@"INSERT INTO compras_factura_detalle (compra_id, producto_id, descripcion, cantidad, neto, subtotal)
                VALUES ($c, $p, 'x', $q, $n, $n)",
                ("$c", id), ("$p", pr), ("$q", cantidad), ("$n", Math.Round(total / 1.19)));
        return id;
    }

    private static long Boleta(DateTime fecha, double total) =>
        Insertar("INSERT INTO compras_boleta (fecha, total, pago, producto_comprado) VALUES ($f, $t, 'PAGADO', 'Insumos')",
            ("$f", F(fecha)), ("$t", total));

    // ───────────── Ventas diarias, mensuales y anuales ─────────────

    [Fact]
    public void VentasDiarias_SumaPorDia_SinAnuladas()
    {
        BaseNueva();
        Venta(Dia1.AddHours(10), 1000);
        Venta(Dia1.AddHours(12), 500);
        Venta(Dia1.AddHours(13), 9999, estado: "ANULADO");

        var vm = new ReporteVentasDiariasViewModel();

        var fila = Assert.Single(vm.Filas);
        Assert.StartsWith(Dia1.ToString("dd-MM-yyyy"), fila.Fecha);
        Assert.Equal("$1.500", fila.Ventas);
        Assert.Equal("$1.500", vm.TotalGeneral);
    }

    [Fact]
    public void VentasMensuales_DoceMeses_ConElTotalDelAnio()
    {
        BaseNueva();
        Venta(new DateTime(Anio, 1, 5), 2000);
        Venta(new DateTime(Anio, 3, 5), 3000);

        var vm = new ReporteVentasMensualesViewModel();

        Assert.Equal(12, vm.Filas.Count);
        Assert.Equal("2.000", vm.Filas[0].Venta);
        Assert.Equal("0", vm.Filas[1].Venta);
        Assert.Equal("3.000", vm.Filas[2].Venta);
        Assert.Equal("5.000", vm.TotalVentas);
    }

    [Fact]
    public void VentasAnuales_ComparaTresAnios_YRankeaClientes()
    {
        BaseNueva();
        Venta(new DateTime(Anio - 1, 2, 1), 700, razon: "Beta");
        Venta(new DateTime(Anio, 2, 1), 1000, razon: "Alfa");
        Venta(new DateTime(Anio, 3, 1), 400, razon: "Beta");

        var vm = new ReporteVentasAnualesViewModel();

        Assert.Equal(Anio, vm.AnioSel);
        var total = vm.FilasComparativo[^1];
        Assert.Equal(("$700", "$1.400", "$0"), (total.Anio1, total.Anio2, total.Anio3));
        Assert.Equal(new[] { (Anio - 1).ToString(), Anio.ToString(), "TOTAL" }, vm.FilasHistorico.Select(f => f.Nombre));
        Assert.Equal("$2.100", vm.FilasHistorico[^1].Total);
        Assert.Equal(("Alfa", "$1.000"), (vm.FilasRanking[0].Nombre, vm.FilasRanking[0].Total));
    }

    // ───────────── Compras y resultados ─────────────

    [Fact]
    public void ComprasDiariasYMensuales_SumanFacturasYBoletas_SinAnuladas()
    {
        BaseNueva();
        Factura(Dia1.AddHours(9), 1190);
        Boleta(Dia1.AddHours(11), 810);
        Factura(Dia1.AddHours(12), 5000, pago: "ANULADO");

        var diarias = new ReporteComprasDiariasViewModel();
        var fila = Assert.Single(diarias.Filas);
        Assert.StartsWith(Dia1.ToString("dd-MM-yyyy"), fila.Fecha);
        Assert.Equal("$2.000", diarias.Total);

        var mensuales = new ReporteComprasMensualesViewModel();
        Assert.Equal("2.000", mensuales.Filas[Hoy.Month - 1].Egresos);
        Assert.Equal("2.000", mensuales.Total);
    }

    [Fact]
    public void ComprasAnuales_ComparativoHistoricoYRankingDeProveedores()
    {
        BaseNueva();
        Factura(new DateTime(Anio, 1, 10), 3000, proveedor: "Ferretería");
        Factura(new DateTime(Anio, 2, 10), 1000, proveedor: "Librería", rut: "22222222-2");
        Boleta(new DateTime(Anio - 1, 6, 1), 500);

        var vm = new ReporteComprasAnualesViewModel();

        Assert.Equal(Anio, vm.Anio);
        Assert.Equal(("$500", "$4.000"), (vm.FilasComparativo[^1].Anio1, vm.FilasComparativo[^1].Anio2));
        Assert.Contains(vm.FilasHistorico, f => f.Nombre == Anio.ToString());
        Assert.Contains("Ferretería", vm.FilasRanking[0].Nombre);
    }

    [Fact]
    public void Resultados_UtilidadEsVentasMenosCompras()
    {
        BaseNueva();
        Venta(new DateTime(Anio, 4, 2), 10000);
        Factura(new DateTime(Anio, 4, 3), 6000);

        var vm = new ReporteResultadosViewModel();

        Assert.Equal(new[] { "Ingresos", "Egresos", "Utilidad" }, vm.Filas.Select(f => f.Concepto));
        Assert.Equal("$10.000", vm.Filas[0].M4);
        Assert.Equal("$6.000", vm.Filas[1].M4);
        Assert.Equal("$4.000", vm.Filas[2].Suma);
    }

    // ───────────── Cobranza: antigüedad, proyección y medios de pago ─────────────

    [Fact]
    public void CuentasPorCobrar_AgrupaSaldosPorTramoDeAntiguedad()
    {
        BaseNueva();
        long alfa = Cliente("Alfa", "1-9");
        Venta(Hoy.AddDays(-10), 1000, alfa, adeudado: 1000);
        Venta(Hoy.AddDays(-45), 2000, alfa, adeudado: 500);
        Venta(Hoy.AddDays(-100), 3000, Cliente("Beta", "2-7"), adeudado: 3000);
        Venta(Hoy.AddDays(-5), 800, alfa);   // pagada: no cuenta

        var vm = new ReporteCuentasCobrarAntiguedadViewModel();

        Assert.Equal(new[] { 1000d, 500, 0, 3000 }, vm.Tramos.Select(t => t.Total));
        Assert.Equal("$4.500", vm.TotalAdeudado);
        Assert.Equal(("Beta", "90+"), (vm.Filas[0].Cliente, vm.Filas[0].TramoMax));
        Assert.Equal((2, 1500d), (vm.Filas[1].Facturas, vm.Filas[1].Saldo));
    }

    [Fact]
    public void ProyeccionDeCobros_UbicaCadaSaldoPorSuFechaDeCobroEstimada()
    {
        BaseNueva();
        long alfa = Cliente("Alfa", "1-9");
        Venta(Hoy.AddDays(-40), 1000, alfa, adeudado: 1000);   // +30 días: ya vencida
        Venta(Hoy.AddDays(-25), 2000, alfa, adeudado: 2000);   // se cobra en 5 días
        Venta(Hoy, 4000, alfa, adeudado: 4000);                // en 30 días: resto del mes

        var vm = new ReporteProyeccionCobrosViewModel();

        Assert.Equal(new[] { 1000d, 2000, 0, 4000, 0 }, vm.Tramos.Select(t => t.Total));
        Assert.Equal("$7.000", vm.TotalCobrar);

        vm.PlazoSel = vm.Plazos[0];   // 7 días: las dos antiguas ya vencieron
        Assert.Equal(3000d, vm.Tramos[0].Total);
    }

    [Fact]
    public void IngresosPorMedioDePago_SumaVentasYAbonosPorMedio_SinLasQueSeDeben()
    {
        BaseNueva();
        long efectivo = Insertar("INSERT INTO medios_de_pago (tipo) VALUES ('Efectivo')");
        long tarjeta = Insertar("INSERT INTO medios_de_pago (tipo) VALUES ('Tarjeta')");
        Venta(Dia1.AddHours(9), 1000, medio: efectivo);
        Venta(Dia1.AddHours(10), 3000, medio: tarjeta);
        long abonada = Venta(Dia1.AddHours(11), 2000, medio: efectivo);
        Insertar("INSERT INTO ventas_abonos (venta_id, medio_pago_id, monto, fecha) VALUES ($v, $m, 2000, $f)",
            ("$v", abonada), ("$m", tarjeta), ("$f", F(Dia1.AddHours(12))));
        Venta(Dia1.AddHours(13), 9000, medio: efectivo, adeudado: 9000);

        var vm = new ReporteIngresosMedioPagoViewModel();

        Assert.Equal(new[] { ("TARJETA", 5000d, 2L), ("EFECTIVO", 1000d, 1L) },
            vm.Filas.Select(f => (f.Medio, f.Total, f.Tickets)));
        Assert.Equal("$6.000", vm.TotalTexto);

        vm.IncluirDebe = true;
        vm.ConsultarCommand.Execute(null);
        Assert.Equal(10000d, vm.Filas.Single(f => f.Medio == "EFECTIVO").Total);
    }

    // ───────────── Rankings ─────────────

    [Fact]
    public void RankingDiasYHoras_MejorDiaYMejorHoraDelMes()
    {
        BaseNueva();
        Venta(Dia1.AddHours(10), 1000);
        Venta(Dia1.AddHours(10).AddMinutes(30), 2000);
        Venta(Dia1.AddHours(18), 500);

        var vm = new ReporteRankingDiasViewModel();

        var dia = new System.Globalization.CultureInfo("es-CL").DateTimeFormat.GetDayName(Dia1.DayOfWeek);
        Assert.Equal(dia, vm.MejorDia);
        Assert.Equal("$3.500", vm.MejorDiaTotal);
        Assert.Equal("10:00", vm.MejorHora);
        Assert.Equal("3", vm.MejorDiaCountTotal);
        Assert.Equal("10:00", vm.MejorHoraCount);
    }

    [Fact]
    public void RankingProveedores_OrdenaPorTotalComprado()
    {
        BaseNueva();
        Factura(Dia1, 1000, proveedor: "Chico", rut: "3-5");
        Factura(Dia1, 4000, proveedor: "Grande", rut: "4-3");
        Factura(Dia1, 500, proveedor: "Grande", rut: "4-3");
        Factura(Dia1, 99999, proveedor: "Anulado", rut: "5-1", pago: "ANULADO");

        var vm = new ReporteRankingProveedoresViewModel();

        Assert.Equal(new[] { ("Grande", 4500d), ("Chico", 1000d) }, vm.Bloque.Filas.Select(f => (f.Nombre, f.Total)));
    }

    [Fact]
    public void RankingProductos_PorUnidadesYPorVentas()
    {
        BaseNueva();
        long pan = Producto("Pan", 100, 60);
        long vino = Producto("Vino", 5000, 3000);
        Venta(Dia1, 1000, producto: pan, cantidad: 10);
        Venta(Dia1, 5000, producto: vino, cantidad: 1);

        var vm = new ReporteRankingProductosViewModel();

        var unidades = Assert.Single(vm.Pestanias[0].Bloques);
        Assert.Equal(new[] { ("Pan", 10d), ("Vino", 1d) }, unidades.Filas.Select(f => (f.Nombre, f.Total)));
        vm.Pestania = 1;
        var ventas = Assert.Single(vm.Pestanias[1].Bloques);
        Assert.Equal(new[] { ("Vino", 5000d), ("Pan", 1000d) }, ventas.Filas.Select(f => (f.Nombre, f.Total)));
    }

    [Fact]
    public void ComparativaAnual_VariacionContraElAnioAnterior_EnMontoYTickets()
    {
        BaseNueva();
        Venta(new DateTime(Anio - 1, 1, 10), 1000);
        Venta(new DateTime(Anio, 1, 10), 1500);
        Venta(new DateTime(Anio, 1, 11), 500);
        Venta(new DateTime(Anio, 2, 11), 700);

        var vm = new ReporteComparativaAnualViewModel();

        Assert.Equal(("$1.000", "$2.700", "+170%"), (vm.TotalAnterior, vm.TotalActual, vm.VarTotal));
        Assert.Equal(("+100%", "Nuevo"), (vm.Filas[0].VariacionPct, vm.Filas[1].VariacionPct));

        vm.MetricaSel = vm.Metricas[1];   // N° de tickets
        Assert.Equal(("1", "3"), (vm.TotalAnterior, vm.TotalActual));
    }

    // ───────────── Alertas, márgenes y productos ─────────────

    [Fact]
    public void AlertasDelDia_VentasDeHoy_DeudasVencidas_ProductosSinStock()
    {
        BaseNueva();
        Venta(Hoy.AddHours(9), 3000);
        Venta(Hoy.AddDays(-7).AddHours(9), 2000);
        Venta(Hoy.AddDays(-40), 1500, Cliente("Moroso"), adeudado: 1500);
        Insertar("INSERT INTO productos (nombre, codigo, costo, stock_minimo) VALUES ('Harina', 'H1', 800, 5)");

        var vm = new ReporteAlertasDiaViewModel();

        Assert.Equal(("$3.000", "1", "$2.000"), (vm.VentasHoy, vm.VentasCountHoy, vm.VentasAntes));
        Assert.StartsWith("+$1.000", vm.VentasVar);
        Assert.Equal(("1", "$1.500"), (vm.CxcCount, vm.CxcTotal));
        Assert.Equal("Moroso", Assert.Single(vm.CxcTop).Texto);
        Assert.Equal(("1", "$4.000"), (vm.SinStockCount, vm.SinStockTotal));
    }

    [Fact]
    public void MargenPorProducto_MargenTotal_YLosQueSeVendenConPerdida()
    {
        BaseNueva();
        long pan = Producto("Pan", 100, 60);
        long vino = Producto("Vino", 2000, 3000);
        Venta(Hoy, 1000, producto: pan, cantidad: 10, costo: 60);
        Venta(Hoy, 2000, producto: vino, cantidad: 1, costo: 3000);

        var vm = new ReporteMargenProductosViewModel();

        Assert.Equal(new[] { ("Pan", 400d), ("Vino", -1000d) }, vm.Visibles.Select(f => (f.Nombre, f.MargenTotal)));
        Assert.Equal(("$-600", "1"), (vm.TotalMargenTexto, vm.ConPerdidaTexto));

        vm.SoloPerdida = true;
        vm.ConsultarCommand.Execute(null);
        Assert.Equal("Vino", Assert.Single(vm.Visibles).Nombre);
    }

    [Fact]
    public void MargenPorProducto_BorrarLaCeldaDelCostoNoLoDejaEnCero()
    {
        BaseNueva();
        long pan = Producto("Pan", 100, 60);
        Venta(Hoy, 1000, producto: pan, cantidad: 10, costo: 60);

        var vm = new ReporteMargenProductosViewModel();
        var fila = Assert.Single(vm.Visibles);
        fila.CostoEdit = "";
        vm.GuardarCampo(fila, "costo");

        using var cn = Db.Open();
        Assert.Equal(60, Db.Scalar<double>(cn, "SELECT costo FROM productos WHERE id = $p", ("$p", pan)));
    }

    [Fact]
    public void ProductosSinRotacion_ConStockYSinVentasRecientes()
    {
        BaseNueva();
        long quieto = Producto("Quieto", 1000, 400);
        long vendido = Producto("Vendido", 1000, 400);
        foreach (var p in new[] { quieto, vendido })
            Insertar("INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, 1, 5)", ("$p", p));
        Venta(Hoy.AddDays(-400), 1000, producto: quieto);
        Venta(Hoy.AddDays(-3), 1000, producto: vendido);

        var vm = new ReporteProductosSinRotacionViewModel();

        var fila = Assert.Single(vm.Filas);
        Assert.Equal(("Quieto", 400), (fila.Nombre, fila.DiasSinVender));
        Assert.Equal("$2.000", vm.CapitalTotal);
    }

    // ───────────── Clientes ─────────────

    [Fact]
    public void ClientesInactivos_RecurrentesQueDejaronDeComprar()
    {
        BaseNueva();
        long pan = Producto("Pan", 100, 60);
        long ido = Cliente("Se fue");
        long fiel = Cliente("Fiel");
        for (int i = 0; i < 3; i++)
        {
            Venta(Hoy.AddMonths(-8 + i), 1000, ido, producto: pan);
            Venta(Hoy.AddDays(-10 * i), 1000, fiel, producto: pan);
        }

        var vm = new ReporteClientesInactivosViewModel();

        var fila = Assert.Single(vm.Filas);
        Assert.Equal(("Se fue", 3, 3000d, "Pan"), (fila.Cliente, fila.Facturas, fila.TotalHistorico, fila.Productos));
    }

    [Fact]
    public void ClientesEnCaida_ComparaElPeriodoRecienteConElAnterior()
    {
        BaseNueva();
        long cae = Cliente("Cae");
        long igual = Cliente("Igual");
        for (int i = 0; i < 3; i++)
        {
            Venta(Hoy.AddMonths(-5).AddDays(i), 1000, cae);
            Venta(Hoy.AddMonths(-5).AddDays(i), 1000, igual);
            Venta(Hoy.AddDays(-i), 1000, igual);
        }
        Venta(Hoy, 1000, cae);

        var vm = new ReporteClientesCaidaViewModel();

        var fila = Assert.Single(vm.Filas);
        Assert.Equal(("Cae", 3000d, 1000d, 66.7), (fila.Cliente, fila.MontoHist, fila.MontoRec, fila.CaidaPct));
    }

    [Fact]
    public void PredictorDeReposicion_AvisaCuandoElClienteSePasaDeSuCiclo()
    {
        BaseNueva();
        long pan = Producto("Pan", 100, 60);
        long cliente = Cliente("Panadería");
        Insertar("UPDATE clientes SET seguimiento = 1 WHERE id = $c", ("$c", cliente));
        foreach (int dias in new[] { 90, 60, 30 })   // cada 30 días; el último hace 30
            Venta(Hoy.AddDays(-dias - 10), 1000, cliente, producto: pan, cantidad: 2);

        var vm = new ReportePredictorReposicionViewModel();

        var fila = Assert.Single(vm.Filas);
        Assert.Equal(("Panadería", "Pan", 3, 30d, 10d), (fila.Cliente, fila.ProductoNombre, fila.Veces, fila.IntervaloPromedio, fila.DiasAtraso));
    }

    // ───────────── Evolución, costos, factibilidad, resumen y listas ─────────────

    [Fact]
    public void EvolucionDeVentas_VariacionEntreElPrimerYElUltimoMes()
    {
        BaseNueva();
        long pan = Producto("Pan", 100, 60);
        Venta(Dia1.AddMonths(-3).AddHours(9), 1000, producto: pan, cantidad: 10);
        Venta(Dia1.AddHours(9), 2000, producto: pan, cantidad: 20);

        var vm = new ReporteEvolucionVentasViewModel();   // últimos 4 meses

        Assert.Equal(4, vm.Periodos.Count);
        var fila = Assert.Single(vm.Filas);
        Assert.Equal(("Pan", 100d, 1), (fila.Nombre, fila.Variacion, fila.Tendencia));
        Assert.Equal(7.5, Assert.Single(vm.Recomendaciones).Promedio);
    }

    [Fact]
    public void AnalisisDeCostos_CostoDelMes_YProveedoresQueSubenYBajan()
    {
        BaseNueva();
        long clavo = Producto("Clavo", 10, 5);
        Factura(Dia1.AddHours(9), 1190, proveedor: "Ferretería", producto: clavo);              // 1.000 neto
        Factura(Dia1.AddMonths(-1).AddHours(9), 595, proveedor: "Ferretería", producto: clavo); // 500 neto
        Factura(Dia1.AddHours(9), 357, proveedor: "Librería", rut: "2-7", producto: clavo);     // 300 neto
        Factura(Dia1.AddMonths(-1).AddHours(9), 714, proveedor: "Librería", rut: "2-7", producto: clavo); // 600 neto

        var vm = new ReporteAnalisisCostosViewModel();

        Assert.Equal("", vm.Error);
        Assert.Equal(("Ferretería", "Librería"), (vm.KpiAlzaNombre, vm.KpiBajaNombre));
        Assert.True(vm.KpiVariacionAlza);   // 1.300 contra 1.100
        Assert.Contains("1.300", vm.KpiCostoMes);
    }

    [Fact]
    public void Factibilidad_VeredictoPorMargenYRotacion()
    {
        BaseNueva();
        long pan = Producto("Pan", 119, 60);
        long vino = Producto("Vino", 2380, 3000);
        long agua = Producto("Agua", 500, 0);
        for (int i = 0; i < 30; i++) Venta(Hoy.AddDays(-i * 10), 119, producto: pan, costo: 60);
        Venta(Hoy.AddDays(-200), 2380, producto: vino, costo: 3000);
        Venta(Hoy.AddDays(-5), 500, producto: agua);

        var vm = new ReporteFactibilidadViewModel();

        Assert.False(vm.EvalError, vm.EvalErrorMsg);
        var verdicto = vm.Filas.ToDictionary(f => f.D.Nombre, f => f.VerdK);
        Assert.Equal(("mantener", "salir", "sincosto"), (verdicto["Pan"], verdicto["Vino"], verdicto["Agua"]));
        Assert.Equal(("1", "1"), (vm.KSin, vm.KSalir));
    }

    [Fact]
    public void ResumenGeneral_TarjetasDelDiaMesYAnio_ConDeudores()
    {
        BaseNueva();
        Venta(Hoy.AddHours(9), 1000);
        Venta(Hoy.AddHours(10), 500, Cliente("Debe"), adeudado: 500);
        Factura(Hoy.AddHours(11), 300, pago: "DEBE", adeudado: 300);

        var vm = new ReporteResumenGeneralViewModel();

        Assert.Equal(("$1.500", "$300"), (vm.VentasDia, vm.ComprasDia));
        Assert.Equal(("$1.500", "$1.500"), (vm.VentasMes, vm.VentasAnio));
        Assert.Equal(("$500", "$300"), (vm.DeudoresMes, vm.ProvMes));
    }

    [Fact]
    public void VentasPorListaDePrecios_SeparaDetallistaDeLasListas()
    {
        BaseNueva();
        long mayorista = Insertar("INSERT INTO listas_precio (nombre, orden) VALUES ('Mayorista', 1)");
        long v = Venta(Dia1.AddHours(9), 3000, Cliente("Almacén"));
        Insertar("UPDATE ventas SET lista_precio_id = $l WHERE id = $v", ("$l", mayorista), ("$v", v));
        Venta(Dia1.AddHours(10), 1000);

        var vm = new ReporteVentasListaPrecioViewModel();

        Assert.Equal(new[] { ("Detallista", 1000d), ("Mayorista", 3000d) }, vm.Filas.Select(f => (f.Lista, f.Total)));
        Assert.Equal(("$4.000", "$3.000"), (vm.KpiTotal, vm.KpiMayorista));
        Assert.Equal(("Mayorista", "Almacén"), (vm.Clientes[0].Lista, vm.Clientes[0].Cliente));
    }
}
