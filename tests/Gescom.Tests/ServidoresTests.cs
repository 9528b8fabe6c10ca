using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PrivoRix.Data;
using PrivoRix.Services;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Los servidores que el programa abre (J198 tablet de planta, J199 entrada de sensores), arrancados como el
/// programa los arranca y manejados por loopback.
/// </summary>
[Collection("Db")]
public class ServidoresTests
{
    private static void BaseNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-srv-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
    }

    private static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    // Como la página de la tablet: el cuerpo con su largo (el servidor lee Content-Length).
    private static StringContent Json(object cuerpo) => new(JsonSerializer.Serialize(cuerpo), System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task TabletDePlanta_SinClaveRechaza_ConClaveEmpiezaYTerminaUnaOrden()
    {
        BaseNueva();
        Assert.Null(FabricaService.GuardarOperario(null, "Ana Soto", 5000, true));
        Assert.Null(FabricaService.GuardarEtapa(null, "Corte", "#E67E22", true));
        long operario, etapa, producto;
        using (var cn = Db.Open())
        {
            operario = Db.Scalar<long>(cn, "SELECT id FROM fabrica_operarios WHERE nombre = 'Ana Soto'");
            etapa = Db.Scalar<long>(cn, "SELECT id FROM fabrica_etapas WHERE nombre = 'Corte'");
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, activo) VALUES ('M1', 'Mesa', 1)");
            producto = Db.LastInsertId(cn);
        }
        var (orden, _, error) = ProduccionService.CrearOrden(0, DateTime.Today, [(producto, 1)], "");
        Assert.Null(error);

        Prefs.SetTexto(TabletPlanta.PrefPuerto, PuertoLibre().ToString());
        Prefs.SetTexto(TabletPlanta.PrefActiva, "1");
        TabletPlanta.ArrancarSiCorresponde();
        try
        {
            Assert.True(TabletPlanta.Atendiendo, TabletPlanta.ErrorAlAbrir);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{TabletPlanta.Puerto}"), Timeout = TimeSpan.FromSeconds(10) };

            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/personas")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/personas?k=otra-clave-cualquiera")).StatusCode);

            http.DefaultRequestHeaders.Add("X-Gescom-Clave", TabletPlanta.Clave);
            using (var personas = JsonDocument.Parse(await http.GetStringAsync("/api/personas")))
                Assert.Equal("Ana Soto", Assert.Single(personas.RootElement.GetProperty("personas").EnumerateArray()).GetProperty("nombre").GetString());

            var desde = DateTime.Now.AddMinutes(-30);
            var inicio = desde.ToString("yyyy-MM-ddTHH:mm:ss");
            var r = await http.PostAsync("/api/empezar", Json(new { operario, orden, etapa, cuando = inicio }));
            Assert.Contains("\"ok\":true", await r.Content.ReadAsStringAsync());
            r = await http.PostAsync("/api/terminar", Json(new { operario, orden, etapa }));
            Assert.Contains("\"ok\":true", await r.Content.ReadAsStringAsync());

            // Lo que muestra «Jornada»: la media hora trabajada en la orden.
            var j = PersonasPlantaService.JornadaDe(operario, desde.Date, DateTime.Today);
            Assert.InRange(j.Minutos, 29, 31);
        }
        finally { TabletPlanta.Detener(); }
    }

    [Fact]
    public async Task EntradaDeSensores_GuardaLaLectura_YRechazaCodigoDesconocido()
    {
        BaseNueva();
        int puerto = PuertoLibre();
        Prefs.SetTexto("sensores_lector", "1");
        Prefs.SetTexto("sensores_puerto", puerto.ToString());
        var (id, error) = SensoresService.Guardar(null, "HORNO-T1", "Horno", SensoresService.Medida, "HTTP_ENTRADA",
            "", "", 10, 1, 0, "°C", null, null, null, null, null, 0, false);
        Assert.Null(error);

        LectorSensores.ArrancarSiCorresponde();
        try
        {
            for (int i = 0; i < 100 && LectorSensores.PuertoEntrada == 0; i++) await Task.Delay(100);
            Assert.Equal(puerto, LectorSensores.PuertoEntrada);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{puerto}"), Timeout = TimeSpan.FromSeconds(10) };

            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/sensor/NO-EXISTE?valor=1")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/sensor/HORNO-T1?valor=caliente")).StatusCode);
            Assert.Equal("ok", await http.GetStringAsync("/sensor/HORNO-T1?valor=182,5"));

            // Lo que lee «Sensores en vivo» para cada sensor.
            Assert.Equal(182.5, SensoresService.EstadoDe(id)!.Valor);
        }
        finally { LectorSensores.Detener(); }
    }
}
