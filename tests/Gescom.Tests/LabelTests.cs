using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>GescomLabel: la activación contra el stand-in del servidor de licencias (que siempre rehúsa)
/// y, detrás de la licencia, el diseñador dentro de la carcasa.</summary>
[Collection("Db")]
public class LabelTests
{
    static string CarpetaNueva()
    {
        var tmp = Directory.CreateTempSubdirectory("gescomlabel-").FullName;
        Db.UsarRuta(Path.Combine(tmp, "gescom.db"));
        Db.EnsureCreated();
        return tmp;
    }

    static string CarpetaStubs()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "licencia.py")))
                return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/licencia.py");
    }

    static void EsperarA(Func<bool> listo, int segundos)
    {
        var fin = DateTime.UtcNow.AddSeconds(segundos);
        while (!listo() && DateTime.UtcNow < fin) Thread.Sleep(50);
    }

    [Fact]
    public async Task Activacion_SerialVacio_LoRevisaElVM_YElServidorRehusa()
    {
        var tmp = CarpetaNueva();
        // El stand-in del servidor de licencias en un puerto libre, solo mientras dura la prueba.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo("python3", $"licencia.py --puerto {puerto}")
        {
            WorkingDirectory = CarpetaStubs(), UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["GESCOM_STUBS_DATOS"] = Path.Combine(tmp, "stubs");
        using var stub = Process.Start(psi)!;
        var antes = Environment.GetEnvironmentVariable("GESCOM_URL_LICENCIA_LABEL");
        try
        {
            EsperarA(() => { try { using var c = new TcpClient("127.0.0.1", puerto); return true; } catch { return false; } }, 10);
            Environment.SetEnvironmentVariable("GESCOM_URL_LICENCIA_LABEL", $"http://127.0.0.1:{puerto}/puntodeventas/pdv_label_api.php");
            BoletaSii.ModoPruebas = false;

            // Sin licencia, la raíz abre la activación.
            Assert.IsType<LabelActivacionViewModel>(new LabelRootViewModel().CurrentView);

            bool activada = false;
            var vm = new LabelActivacionViewModel(() => activada = true);
            EsperarA(() => !vm.CargandoPolitica, 15);
            Assert.True(vm.HayPolitica, vm.ErrorPolitica);   // el aviso de privacidad lo entrega el servidor

            vm.Nombre = "Comercial de Prueba";
            vm.Rut = "11.111.111-1";
            vm.Correo = "compras@empresa.cl";
            vm.Acepta = true;
            vm.Serial = "";
            await vm.ActivarCommand.ExecuteAsync(null);
            Assert.Equal("Escribe el serial completo: GLBL y cuatro grupos de cinco letras o números.", vm.Error);

            vm.Serial = "glbl-aaaaa-bbbbb-ccccc-ddddd";
            await vm.ActivarCommand.ExecuteAsync(null);
            Assert.StartsWith("El serial no corresponde a una licencia vigente.", vm.Error);
            Assert.False(activada);
            Assert.False(File.Exists(LicenciaLabel.RutaArchivo));
            Assert.False(LicenciaLabel.Verificar().Valida);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GESCOM_URL_LICENCIA_LABEL", antes);
            try { stub.Kill(); stub.WaitForExit(5000); } catch { }
        }
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]   // las piezas de texto se miden con la tipografía de Avalonia
    public void Disenador_TextoYBarras_GuardaEtiqueta_YLaVuelveAAbrir()
    {
        var tmp = CarpetaNueva();
        BoletaSii.ModoPruebas = true;   // sin revisar licencia ni versión en segundo plano
        var carpeta = Path.Combine(tmp, "etiquetas");
        Assert.Null(LabelApp.UsarCarpeta(carpeta));

        // Detrás de la licencia: la carcasa con el diseñador.
        var shell = new LabelShellViewModel(_ => { });
        var d = shell.Disenador;
        d.NuevaCommand.Execute(null);
        d.NuevaModelo = d.Modelos.First(m => m.Clave == "blanco");   // sin piezas de partida
        d.AceptarModeloCommand.Execute(null);
        var original = d.Sel!.P;
        d.AgregarPiezaCommand.Execute("texto");
        d.AgregarPiezaCommand.Execute("barras");
        Assert.Equal(1, shell.SinGuardar);
        d.GuardarCommand.Execute(null);
        Assert.Equal(0, shell.SinGuardar);

        var ruta = Assert.Single(Directory.GetFiles(carpeta, "*.etiqueta", SearchOption.AllDirectories));
        // Como al abrir GescomLabel con ese archivo: llega por ArchivoAbierto antes que la ventana y la
        // carcasa nueva lo pasa a su diseñador.
        ArchivoAbierto.Recibir(ruta);
        var otra = new LabelShellViewModel(_ => { });
        Assert.False(ArchivoAbierto.HayPendiente);
        var abierta = otra.Disenador.Sel!.P;
        Assert.NotSame(original, abierta);
        Assert.Equal(new[] { "texto", "barras" }, abierta.Piezas.Select(p => p.Tipo));
        Assert.Equal(original.Piezas.Select(p => p.Texto), abierta.Piezas.Select(p => p.Texto));
        Assert.Equal(original.Ancho, abierta.Ancho);
        Assert.Equal(original.Alto, abierta.Alto);
    }
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void Ventana_SinLicenciaMuestraLaActivacion_YLaCarcasaMuestraElDisenador()
    {
        CarpetaNueva();
        BoletaSii.ModoPruebas = true;
        var raiz = new LabelRootViewModel();
        var ventana = new PrivoRix.Views.LabelWindow { DataContext = raiz };
        ventana.Show();
        Assert.NotNull(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(ventana).OfType<PrivoRix.Views.LabelActivacionView>().FirstOrDefault());

        // Detrás de la licencia, la carcasa con su diseñador (vistas halladas por el ViewLocator).
        raiz.CurrentView = new LabelShellViewModel(_ => { });
        ventana.UpdateLayout();
        Assert.NotNull(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(ventana).OfType<PrivoRix.Views.LabelShellView>().FirstOrDefault());
        Assert.NotNull(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(ventana).OfType<PrivoRix.Views.EtiquetadorView>().FirstOrDefault());
        ventana.Close();
    }
}
