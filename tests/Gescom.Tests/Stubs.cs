using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Gescom.Tests;

/// <summary>
/// Los stand-ins de stubs/ para las pruebas: el programa se apunta a esta máquina (las mismas variables que
/// stubs/iniciar.sh) antes de que cualquier clase lea su dirección, y cada prueba arranca el stand-in que usa,
/// con su propia carpeta de datos, y lo detiene al terminar. Usan los puertos 4712x, no los 3712x de stubs/iniciar.sh,
/// para no chocar con los stand-ins de un programa abierto en esta misma máquina.
/// </summary>
internal sealed class Stub : IDisposable
{
    [ModuleInitializer]
    internal static void ApuntarAEstaMaquina()
    {
        Environment.SetEnvironmentVariable("GESCOM_URL_LICENCIA", "http://127.0.0.1:47121/puntodeventas/pdv_win_api.php");
        Environment.SetEnvironmentVariable("GESCOM_URL_LICENCIA_LABEL", "http://127.0.0.1:47121/puntodeventas/pdv_label_api.php");
        Environment.SetEnvironmentVariable("GESCOM_URL_ACTUALIZACION", "http://127.0.0.1:47122/privorix/version.json");
        Environment.SetEnvironmentVariable("GESCOM_URL_NUBE", "http://127.0.0.1:47123/privorix/nube.php");
        Environment.SetEnvironmentVariable("GESCOM_URL_INTERNET", "http://127.0.0.1:47123/generate_204");
    }

    private readonly Process _proceso;
    public string Datos { get; }
    public string Stubs { get; }

    public Stub(string script, int puerto, params (string, string)[] entorno)
    {
        if (Escucha(puerto)) throw new InvalidOperationException($"El puerto {puerto} ya lo ocupa otro programa.");
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        Stubs = Path.Combine(dir, "stubs");
        Datos = Directory.CreateTempSubdirectory("gescom-stub-").FullName;
        var psi = new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, script)}\" --puerto {puerto}")
        { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.Environment["GESCOM_STUBS_DATOS"] = Datos;
        foreach (var (k, v) in entorno) psi.Environment[k] = v;
        _proceso = Process.Start(psi)!;
        for (int i = 0; i < 100; i++)
        {
            if (Escucha(puerto)) return;
            Thread.Sleep(100);
        }
        Dispose();
        throw new InvalidOperationException($"{script} no arrancó en el puerto {puerto}");
    }

    private static bool Escucha(int puerto)
    {
        try { using var c = new TcpClient("127.0.0.1", puerto); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        try { _proceso.Kill(true); _proceso.WaitForExit(5000); } catch (InvalidOperationException) { }
    }
}
