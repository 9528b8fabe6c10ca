using Avalonia.Headless.XUnit;
using PrivoRix.Data;
using PrivoRix.Services;
using Xunit;

namespace Gescom.Tests;

/// <summary>
/// Lo que el programa entrega al escritorio fuera de Windows: el voucher de una venta se imprime
/// abriendo su HTML con la aplicación predeterminada (stubs/bin/xdg-open en esta máquina), y lo que el escritorio
/// abre queda en la carpeta del stand-in.
/// </summary>
[Collection("Db")]
public class AbrirTests
{
    [AvaloniaFact] // J192: Imprimir del voucher de una venta
    public void Voucher_SeImprimeConLaAplicacionDelEscritorio()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-abrir-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var abiertos = Path.Combine(carpeta.FullName, "abiertos");
        Environment.SetEnvironmentVariable("GESCOM_STUBS_DATOS", carpeta.FullName);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        long producto;
        using (var cn = Db.Open())
        {
            Db.Execute(cn, "INSERT INTO productos (codigo, nombre, precio_venta, manejainventario, activo) VALUES ('TOR', 'Tornillo rosca', 1190, 0, 1)");
            producto = Db.LastInsertId(cn);
        }
        var venta = VentaService.Finalizar([new LineaVenta { ProductoId = producto, Nombre = "Tornillo rosca", Cantidad = 1, PrecioUnitario = 1190 }],
            "BOLETA", "", 1, "EFECTIVO", 0, "", "", exigirCaja: false);
        Assert.Null(venta.Error);

        Assert.Null(ImpresionDialogo.Imprimir(Voucher.Generar(venta.VentaId)));
        var log = Path.Combine(abiertos, "abiertos.log");
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        var html = Assert.Single(Directory.GetFiles(abiertos, "*.html"));
        Assert.Contains("Tornillo rosca", File.ReadAllText(html));
    }
}
