/*
 * Runs a step-by-step installer window that extracts an embedded zip of the program into a folder
 * under Program Files. It then creates shortcuts, registers an uninstall entry and a file
 * association, and reports progress as it goes. The window moves through three steps held in
 * _paso: 0 welcome, 1 installing, 2 finished. MostrarPaso switches the visible panel and buttons
 * for each step. Instalar runs on a worker thread, so all of its UI changes go through Estado or
 * Dispatcher.UIThread.Post. With --auto, the window skips the welcome step, waits for the running
 * program to exit, installs, launches it and closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace InstaladorLabel;

public partial class MainWindow : Window
{
    private static readonly string Version =
        typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private const string Exe = "GescomLabel.exe";
    private readonly string _destino = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GescomLabel");
    /// <summary>
    /// Set once in the constructor from whether the executable already exists in the target folder;
    /// it picks the update wording over the fresh-install wording and is not re-checked later.
    /// </summary>
    private readonly bool _yaInstalado;
    /// <summary>
    /// Current wizard step, which Avanzar reads to decide what the main button does.
    /// </summary>
    private int _paso;
    private bool _auto;

    public MainWindow()
    {
        InitializeComponent();
        _yaInstalado = File.Exists(Path.Combine(_destino, Exe));

        RutaDestino.Text = _destino;
        PieVersion.Text = "Evrera · GescomLabel " + Version;
        TextoBienvenida.Text = _yaInstalado
            ? "Se actualizará GescomLabel a la versión " + Version + ".\n\nTu licencia y tus etiquetas quedan exactamente como están."
            : "Este asistente instalará GescomLabel, el diseñador de etiquetas de Gescom: crea tus etiquetas con textos, códigos de barras y QR, elige el modelo de papel (rollos, hojas Avery y otros) e imprímelas. Tus etiquetas se guardan como archivos en tu computador.\n\nAl abrirlo por primera vez te pide el serial de tu compra.";

        // The handler acts only on steps 0 and 2; during step 1 MostrarPaso disables the button.
        BtnSiguiente.Click += async (_, _) => await Avanzar();
        BtnCancelar.Click += (_, _) => Close();
        MostrarPaso(0);

        _auto = Environment.GetCommandLineArgs()
            .Any(a => string.Equals(a, "--auto", StringComparison.OrdinalIgnoreCase));
        if (_auto)
        {
            // Opened fires once the window is shown, so the progress step is visible before the
            // wait and the install start on the thread pool.
            Opened += async (_, _) =>
            {
                MostrarPaso(1);
                BtnCancelar.IsVisible = false;
                BtnSiguiente.IsVisible = false;
                Estado("Esperando a que GescomLabel se cierre…", 2);
                // Waiting first gives the running instance a chance to exit on its own before
                // Instalar kills it.
                await Task.Run(EsperarCierre);
                await Task.Run(Instalar);
            };
        }
    }

    static void EsperarCierre()
    {
        // Polls up to 80 times at 500 ms, about 40 seconds at most, then returns either way. An
        // exception while listing processes also ends the wait.
        for (int i = 0; i < 80; i++)
        {
            try
            {
                if (Process.GetProcessesByName("GescomLabel").Length == 0) break;
            }
            catch { break; }
            Thread.Sleep(500);
        }
    }

    void AbrirPrograma()
    {
        try
        {
            // Starts the executable through explorer.exe. The path is quoted because Program Files
            // contains a space, and any failure is ignored.
            Process.Start(new ProcessStartInfo(
                "explorer.exe", "\"" + Path.Combine(_destino, Exe) + "\""));
        }
        catch { }
    }

    private T C<T>(string nombre) where T : Control => this.FindControl<T>(nombre);

    private void MostrarPaso(int paso)
    {
        _paso = paso;
        C<StackPanel>("PasoBienvenida").IsVisible = paso == 0;
        C<StackPanel>("PasoInstalando").IsVisible = paso == 1;
        C<StackPanel>("PasoListo").IsVisible = paso == 2;
        var (titulo, sub) = paso switch
        {
            0 => _yaInstalado
                ? ("Actualizar GescomLabel", "Versión " + Version + " · tu licencia y tus etiquetas no se tocan")
                : ("Instalar GescomLabel", "Diseñador de etiquetas · versión " + Version),
            1 => ("Instalando…", "Esto toma menos de un minuto"),
            _ => ("Instalación completada", "Listo para usarse"),
        };
        C<TextBlock>("TituloPaso").Text = titulo;
        C<TextBlock>("SubtituloPaso").Text = sub;
        // Both buttons are disabled while installing, so the install can't start twice. Cancel is
        // hidden on the final step.
        C<Button>("BtnSiguiente").IsEnabled = paso != 1;
        C<Button>("BtnSiguiente").Content = paso == 2 ? "Finalizar" : _yaInstalado ? "Actualizar" : "Instalar";
        C<Button>("BtnCancelar").IsEnabled = paso != 1;
        C<Button>("BtnCancelar").IsVisible = paso != 2;
    }

    private async Task Avanzar()
    {
        if (_paso == 0)
        {
            MostrarPaso(1);
            await Task.Run(Instalar);
        }
        else if (_paso == 2)
        {
            if (C<CheckBox>("ChkAbrir").IsChecked == true) AbrirPrograma();
            Close();
        }
    }

    private void Instalar()
    {
        try
        {
            // Cierra el programa si está abierto, para poder reemplazar sus archivos.
            Estado("Cerrando GescomLabel si está abierto…", 5);
            foreach (var p in Process.GetProcessesByName("GescomLabel"))
            {
                // Waits up to 4 seconds per process so its files are released. A file still in use
                // makes the extraction below throw, which ends in the catch block.
                try { p.Kill(); p.WaitForExit(4000); } catch { }
            }

            Estado("Copiando el programa…", 10);
            Directory.CreateDirectory(_destino);
            // The archive is embedded in this installer under the resource name app.zip.
            using (var stream = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("app.zip")!)
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                int total = zip.Entries.Count, hecho = 0;
                foreach (var entry in zip.Entries)
                {
                    var destino = Path.Combine(_destino, entry.FullName);
                    // Entries ending in a slash are directory entries with no content, so only the
                    // folder is created.
                    if (entry.FullName.EndsWith('/'))
                    {
                        Directory.CreateDirectory(destino);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                    entry.ExtractToFile(destino, overwrite: true);
                    // Posts progress every 12 files, mapped onto 10–75%. With 240 entries, the
                    // 120th file gives 10 + 65 × 120 / 240 = 42.5.
                    if (++hecho % 12 == 0)
                        Estado($"Copiando el programa… ({hecho} de {total})", 10 + 65.0 * hecho / total);
                }
            }

            // Catches an archive that extracted without error but lacks the executable that the
            // shortcuts and registry values point to.
            if (!File.Exists(Path.Combine(_destino, Exe)))
                throw new Exception("La copia terminó pero falta GescomLabel.exe.");

            Estado("Creando accesos directos…", 78);
            // All-users folders, so the shortcuts appear for every account.
            CrearAcceso(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms));
            CrearAcceso(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));

            // ---- Registro para desinstalar desde «Agregar o quitar programas» ----
            Estado("Registrando el programa…", 85);
            // Values under this key are what Windows lists in Add or remove programs; the
            // uninstall command points to Desinstalar.bat in the install folder.
            const string uninst = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\GescomLabel";
            Reg(uninst, "DisplayName", "REG_SZ", "GescomLabel");
            Reg(uninst, "DisplayVersion", "REG_SZ", Version);
            Reg(uninst, "Publisher", "REG_SZ", "Evrera");
            Reg(uninst, "InstallLocation", "REG_SZ", _destino);
            Reg(uninst, "DisplayIcon", "REG_SZ", Path.Combine(_destino, Exe));
            Reg(uninst, "UninstallString", "REG_SZ", "\"" + Path.Combine(_destino, "Desinstalar.bat") + "\"");
            // NoModify and NoRepair set to 1 leave only the remove option for this entry.
            Reg(uninst, "NoModify", "REG_DWORD", "1");
            Reg(uninst, "NoRepair", "REG_DWORD", "1");

            // ---- Asociar archivos .etiqueta con el programa (doble clic los abre) ----
            Estado("Asociando los archivos de etiquetas…", 92);
            AsociarEtiquetas();

            var detalle = _yaInstalado
                ? "Tu licencia y tus etiquetas quedaron como estaban."
                : "Al abrirlo por primera vez te pide el serial de tu compra y tus datos para registrarlo.";
            Estado("Terminando…", 100);
            // Posted to the UI thread because Instalar runs on a worker thread. In auto mode, the
            // program is opened and the window closed without showing the final step.
            Dispatcher.UIThread.Post(() =>
            {
                if (_auto)
                {
                    AbrirPrograma();
                    Close();
                    return;
                }
                C<TextBlock>("ResumenFinal").Text =
                    detalle + "\n\nLo encuentras en el menú Inicio y en el escritorio. Los archivos «.etiqueta» se abren con doble clic.";
                MostrarPaso(2);
            });
        }
        catch (Exception ex)
        {
            // On failure the window stays on step 1 with the message shown in red. Only the cancel
            // button is re-enabled, relabelled Cerrar, so the user can close the window.
            Dispatcher.UIThread.Post(() =>
            {
                C<TextBlock>("EstadoInstalacion").Text = "La instalación no terminó";
                C<TextBlock>("EstadoInstalacion").Foreground =
                    new SolidColorBrush(Color.Parse("#C62828"));
                C<TextBlock>("DetalleInstalacion").Text =
                    ex.Message + "\n\nCierra el instalador y vuelve a ejecutarlo. Tus etiquetas no se tocaron.";
                C<Button>("BtnCancelar").IsVisible = true;
                C<Button>("BtnCancelar").IsEnabled = true;
                C<Button>("BtnCancelar").Content = "Cerrar";
            });
        }
    }

    void AsociarEtiquetas()
    {
        try
        {
            var exe = Path.Combine(_destino, Exe);
            var ico = Path.Combine(_destino, "etiqueta.ico");
            // Maps .etiqueta to a class whose open command passes the double-clicked file as %1 to
            // the executable. The icon is etiqueta.ico when present, otherwise the executable's
            // first icon (,0).
            RegOmision("HKLM\\Software\\Classes\\.etiqueta", "GescomLabel.Etiqueta");
            RegOmision("HKLM\\Software\\Classes\\GescomLabel.Etiqueta", "Etiqueta de Gescom");
            RegOmision("HKLM\\Software\\Classes\\GescomLabel.Etiqueta\\DefaultIcon",
                File.Exists(ico) ? ico : exe + ",0");
            RegOmision("HKLM\\Software\\Classes\\GescomLabel.Etiqueta\\shell\\open\\command",
                "\"" + exe + "\" \"%1\"");
            // Runs ie4uinit -show so Explorer refreshes its icons. The association is optional, so
            // any exception here is swallowed.
            Ejecutar("ie4uinit.exe", "-show");
        }
        catch { /* no es indispensable */ }
    }

    private void Estado(string texto, double pct)
    {
        // Can be called from the worker thread because the update is posted to the UI thread; the
        // percentage text has no decimals.
        Dispatcher.UIThread.Post(() =>
        {
            C<TextBlock>("EstadoInstalacion").Text = texto;
            C<ProgressBar>("Progreso").Value = pct;
            C<TextBlock>("DetalleInstalacion").Text = $"{pct:0}%";
        });
    }

    private void CrearAcceso(string carpeta)
    {
        var lnk = Path.Combine(carpeta, "GescomLabel.lnk");
        // Uses the WScript.Shell COM object through PowerShell to write the .lnk. Single quotes in
        // paths are doubled, which is how PowerShell escapes them inside single-quoted strings.
        string ps =
            $"$s = (New-Object -ComObject WScript.Shell).CreateShortcut('{lnk.Replace("'", "''")}'); " +
            $"$s.TargetPath = '{Path.Combine(_destino, Exe).Replace("'", "''")}'; $s.WorkingDirectory = '{_destino.Replace("'", "''")}'; " +
            $"$s.Description = 'Diseñador de etiquetas'; $s.Save()";
        Ejecutar("powershell", "-NoProfile -Command \"" + ps + "\"");
    }

    /// <summary>
    /// /f overwrites an existing value without prompting, so running over an earlier install works.
    /// Double quotes in the value are backslash-escaped for the reg command line.
    /// </summary>
    private static void Reg(string clave, string nombre, string tipo, string valor)
        => Ejecutar("reg", $"add \"{clave}\" /v {nombre} /t {tipo} /d \"{valor.Replace("\"", "\\\"")}\" /f");

    /// <summary>
    /// /ve writes the key's default unnamed value, which is the one file associations read.
    /// </summary>
    private static void RegOmision(string clave, string valor)
        => Ejecutar("reg", $"add \"{clave}\" /ve /t REG_SZ /d \"{valor.Replace("\"", "\\\"")}\" /f");

    private static void Ejecutar(string exe, string args)
    {
        // The child runs with no window and the wait is capped at 20 seconds. Its exit code is not
        // read, so a failing command does not stop the install.
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
        Process.Start(psi)?.WaitForExit(20000);
    }
}
