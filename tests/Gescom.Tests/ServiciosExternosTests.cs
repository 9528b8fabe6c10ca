using PrivoRix.Data;
using PrivoRix.Services;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Los trabajos que pasan por un servidor de afuera, contra su stand-in de stubs/.
/// </summary>
[Collection("Db")]
public class ServiciosExternosTests
{
    private static string BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-ext-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
        return carpeta.FullName;
    }

    [Fact]
    public void Nube_DosCarpetasEnroladasConElMismoCodigoSeTraspasanUnProducto()
    {
        using var nube = new Stub("nube.py", 47123, ("GESCOM_STUB_NUBE_EMPRESAS", "K7PQM3XR=Empresa de prueba"));

        BaseNueva();
        var (_, _, error) = NubeService.Enrolar("K7PQ-M3XR", "Caja 1");
        Assert.Null(error);
        using (var cn = Db.Open())
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo, precio_venta) VALUES ('NB-1', 'Producto de la nube', 1, 2500)");
        var subida = NubeService.Sincronizar();
        Assert.Null(subida.Error);
        Assert.True(subida.Subidos > 0);

        BaseNueva();
        Assert.Null(NubeService.Enrolar("K7PQM3XR", "Caja 2").error);
        for (int i = 0; i < 5; i++) Assert.Null(NubeService.Sincronizar().Error);
        using (var cn = Db.Open())
            Assert.Equal("Producto de la nube", Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE codigo = 'NB-1'"));

        Assert.NotNull(NubeService.Enrolar("ZZZZ9999", "Caja 3").error);   // código que la nube no conoce
    }

    [Fact]
    public async Task Actualizacion_LaVersionNuevaSeEncuentraYSeDescargaConSuHash_YUnHashMaloSeRechaza()
    {
        BaseNueva();
        // Lo que hace Actualizador.Chequear (que en Linux no pregunta): leer version.json y comparar.
        async Task<Actualizador.Info?> Ofrecida()
        {
            using var http = new HttpClient();
            var info = Actualizador.Parsear(await http.GetStringAsync(Actualizador.UrlVersion), "win");
            return info != null && Actualizador.EsMasNueva(Licencia.VersionApp(), info.Version) ? info : null;
        }

        using (new Stub("descargas.py", 47122, ("GESCOM_STUB_VERSION", Licencia.VersionApp())))
            Assert.Null(await Ofrecida());

        string? descargado = null;
        using (new Stub("descargas.py", 47122, ("GESCOM_STUB_VERSION", "99.0.0")))
        {
            var info = await Ofrecida();
            Assert.Equal("99.0.0", info!.Version);
            var msg = await Actualizador.DescargarEInstalar(info);
            // Aquí no hay cómo abrir un instalador de Windows: queda descargado y verificado en Descargas.
            if (msg != null) Assert.StartsWith("La actualización se descargó bien", msg);
            descargado = Directory.GetFiles(Carpetas.Descargas, "Setup-Gescom-99.0.0*.exe").Single();
            Assert.Null(Actualizador.VerificarSha256(descargado, info.Sha256));
            File.Delete(descargado);
        }

        using (new Stub("descargas.py", 47122, ("GESCOM_STUB_VERSION", "99.0.0"), ("GESCOM_STUB_SHA_ERRONEO", "1")))
        {
            var info = await Ofrecida();
            Assert.NotNull(await Actualizador.DescargarEInstalar(info!));
            Assert.Empty(Directory.GetFiles(Carpetas.Descargas, "Setup-Gescom-99.0.0*.exe"));
        }
    }

    [Fact]
    public async Task PuenteSii_LasBoletasTomanFoliosSeguidos_YElRegistroDeVentasLasMuestra()
    {
        using var puente = new Stub("puente_sii.py", SiiBridge.Puerto);
        BaseNueva();
        BoletaSii.ModoPruebas = false;   // las pruebas de la app de etiquetas lo dejan prendido
        long producto, v1, v2;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "UPDATE config_empresa SET rut = '76123456-0' WHERE id = 1");
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, activo) VALUES ('B-1', 'Pan', 1190, 1)");
            producto = Db.LastInsertId(cn);
            long Venta(double total)
            {
                Db.Execute(cn, @"INSERT INTO ventas (fecha, tipo_documento, es_venta, total, neto, iva, estado_pago, sucursal_id, usuario_id)
                                 VALUES (datetime('now','localtime'), 'BOLETA', 1, $t, $n, $t - $n, 'PAGADO', $s, $u)",
                    ("$t", total), ("$n", Math.Round(total / 1.19)), ("$s", Session.SucursalId), ("$u", Session.UserId));
                long id = Db.LastInsertId(cn);
                Db.Execute(cn, "INSERT INTO ventas_detalles (venta_id, producto_id, cantidad, precio_unitario, subtotal) VALUES ($v, $p, 1, $t, $t)",
                    ("$v", id), ("$p", producto), ("$t", total));
                return id;
            }
            v1 = Venta(1190);
            v2 = Venta(2380);
        }

        // Sin sesión en el SII la boleta no sale y queda para reintentar.
        var sinSesion = await BoletaSii.EmitirDeVentaAsync(v1);
        Assert.False(sinSesion.Ok);
        Assert.True(sinSesion.Reintentable);

        await SiiBridge.GuardarEIniciarSesionAsync("11111111-1", "clave-sii");
        var b1 = await BoletaSii.EmitirDeVentaAsync(v1);
        var b2 = await BoletaSii.EmitirDeVentaAsync(v2);
        Assert.True(b1.Ok, b1.Mensaje);
        Assert.True(b2.Ok, b2.Mensaje);
        Assert.Equal(long.Parse(b1.Folio) + 1, long.Parse(b2.Folio));
        using (var cn = Db.Open())
            Assert.Equal(b2.Folio, Db.Scalar<string>(cn, "SELECT doc_numero FROM ventas WHERE id = $v", ("$v", v2)));
        // El PDF de la boleta queda adjunto a la venta: la misma venta no se boletea dos veces.
        Assert.False((await BoletaSii.EmitirDeVentaAsync(v1)).Ok);

        var rcv = await SiiBridge.ConsultarRegistroAsync(DateTime.Today.ToString("yyyy-MM"), true, "76123456-0");
        Assert.Equal(new[] { b1.Folio, b2.Folio }, rcv.Documentos.Select(d => d.Folio).OrderBy(f => long.Parse(f)));

        // La impresión: el puente dibuja el comprobante y lp (stubs/bin) lo encola en la impresora predeterminada.
        Environment.SetEnvironmentVariable("GESCOM_STUBS_DATOS", puente.Datos);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(puente.Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Assert.Null(await ImpresionDirecta.ImprimirAsync($"<p>Boleta N° {b2.Folio}</p>", "", "boleta", conVistaPrevia: false));
        Assert.Single(Directory.GetFiles(Path.Combine(puente.Datos, "impresiones"), "*boleta_*.pdf"));
    }
}
