using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

namespace InstaladorLabel.Tests;

public class InstaladorTests
{
    // stubs/bin (powershell, reg, ie4uinit.exe, explorer.exe) va primero en el PATH: el instalador los llama por nombre.
    static string CarpetaStubs()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", "bin")))
                return Path.Combine(d.FullName, "stubs", "bin");
        throw new DirectoryNotFoundException("stubs/bin");
    }

    static T C<T>(Window w, string nombre) where T : Control => w.FindControl<T>(nombre)!;

    static void EsperarA(Func<bool> listo, int segundos = 60)
    {
        var fin = DateTime.UtcNow.AddSeconds(segundos);
        while (!listo() && DateTime.UtcNow < fin)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(25);
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Instalar_ExtraeElPrograma_YLaSegundaVezOfreceActualizar()
    {
        var tmp = Directory.CreateTempSubdirectory("instalador-label-").FullName;
        var datos = Path.Combine(tmp, "datos-stubs");
        Environment.SetEnvironmentVariable("GESCOM_STUBS_DATOS", datos);
        Environment.SetEnvironmentVariable("PATH", CarpetaStubs() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Fuera de Windows la carpeta de programas es "" y el destino queda relativo a la carpeta actual.
        var antes = Environment.CurrentDirectory;
        Environment.CurrentDirectory = tmp;
        try
        {
            var destino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GescomLabel");

            var w = new MainWindow();
            w.Show();
            Assert.True(C<StackPanel>(w, "PasoBienvenida").IsVisible);
            Assert.Equal(destino, C<TextBlock>(w, "RutaDestino").Text);
            Assert.Equal("Instalar GescomLabel", C<TextBlock>(w, "TituloPaso").Text);
            Assert.Equal("Instalar", C<Button>(w, "BtnSiguiente").Content);

            C<Button>(w, "BtnSiguiente").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            EsperarA(() => C<TextBlock>(w, "TituloPaso").Text == "Instalación completada"
                           || C<TextBlock>(w, "EstadoInstalacion").Text == "La instalación no terminó");
            Assert.Equal("Instalación completada", C<TextBlock>(w, "TituloPaso").Text);
            Assert.True(C<StackPanel>(w, "PasoListo").IsVisible);

            // Cada archivo de app.zip quedó en la carpeta de destino, igual byte a byte.
            using (var zip = new ZipArchive(typeof(MainWindow).Assembly.GetManifestResourceStream("app.zip")!))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "GescomLabel.exe");
                foreach (var e in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
                {
                    using var s = e.Open();
                    using var m = new MemoryStream();
                    s.CopyTo(m);
                    Assert.Equal(m.ToArray(), File.ReadAllBytes(Path.Combine(tmp, destino, e.FullName)));
                }
            }
            // El paquete trae la desinstalación que nombra la entrada de «Agregar o quitar programas».
            Assert.True(File.Exists(Path.Combine(tmp, destino, "Desinstalar.bat")));
            var log = File.ReadAllText(Path.Combine(datos, "instalador.log"));
            Assert.Contains("powershell", log);
            Assert.Contains("GescomLabel.Etiqueta", log);
            Assert.Contains("ie4uinit.exe", log);

            // Finalizar con «Abrir GescomLabel al terminar» abre el programa por explorer.exe y cierra.
            C<Button>(w, "BtnSiguiente").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // explorer.exe se lanza sin esperarlo: su anotación llega poco después.
            for (int i = 0; i < 50 && !File.ReadAllText(Path.Combine(datos, "instalador.log")).Contains("explorer.exe"); i++)
                Thread.Sleep(100);
            Assert.Contains("explorer.exe", File.ReadAllText(Path.Combine(datos, "instalador.log")));

            // Con el programa ya instalado, el instalador ofrece actualizar.
            var w2 = new MainWindow();
            w2.Show();
            Assert.Equal("Actualizar GescomLabel", C<TextBlock>(w2, "TituloPaso").Text);
            Assert.Equal("Actualizar", C<Button>(w2, "BtnSiguiente").Content);
            Assert.StartsWith("Se actualizará GescomLabel", C<TextBlock>(w2, "TextoBienvenida").Text);
            w2.Close();
        }
        finally
        {
            Environment.CurrentDirectory = antes;
        }
    }

    [Fact]
    public void Auto_InstalaSinBotones_YSeCierra()
    {
        var tmp = Directory.CreateTempSubdirectory("instalador-auto-").FullName;
        var psi = new System.Diagnostics.ProcessStartInfo("xvfb-run",
            $"-a dotnet \"{Path.Combine(AppContext.BaseDirectory, "InstaladorLabel.dll")}\" --auto")
        { WorkingDirectory = tmp, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["GESCOM_STUBS_DATOS"] = Path.Combine(tmp, "datos-stubs");
        psi.Environment["PATH"] = CarpetaStubs() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var p = System.Diagnostics.Process.Start(psi)!;
        var termino = p.WaitForExit(120_000);
        if (!termino) p.Kill(true);
        Assert.True(termino, "el instalador con --auto no se cerró solo");

        var destino = Path.Combine(tmp, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GescomLabel");
        Assert.True(File.Exists(Path.Combine(destino, "GescomLabel.exe")));
        // Al terminar vuelve a abrir el programa (explorer.exe), sin pasar por el paso final.
        for (int i = 0; i < 50 && !File.ReadAllText(Path.Combine(tmp, "datos-stubs", "instalador.log")).Contains("explorer.exe"); i++)
            Thread.Sleep(100);
        Assert.Contains("explorer.exe", File.ReadAllText(Path.Combine(tmp, "datos-stubs", "instalador.log")));
    }
}
