using PrivoRix.Data;
using PrivoRix.Services;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Los trabajos que pasan por un servidor de afuera, contra su stand-in de stubs/ (issue de los stand-ins).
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
}
