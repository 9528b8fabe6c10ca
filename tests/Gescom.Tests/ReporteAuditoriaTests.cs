using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Xunit;

namespace Gescom.Tests;

/// <summary>Auditoría Interna (J126): la bitácora que escriben las ventas, leída por su view model real.</summary>
[Collection("Db")]
public class ReporteAuditoriaTests
{
    [Fact]
    public void AuditoriaInterna_LeeLaBitacora_LasAnulacionesConSuMotivo_YLosGraficos()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-aud-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));
        Db.EnsureCreated();
        Auth.ReiniciarFreno();
        Assert.Null(Auth.Login("admin", "admin", Auth.SucursalesActivas()[0].Id));

        // Lo que escriben Ventas y Consulta de ventas: una venta, su anulación y un carrito vaciado.
        ConsultaVentaService.Auditar("ventas", "crear", "venta", 7, "BOLETA N° 7 · EFECTIVO · $ 11.900", "info",
            new { tipoDoc = "BOLETA", medio = "EFECTIVO", total = 11900.0 });
        ConsultaVentaService.Auditar("ventas", "anular", "venta", 7, "Anulación VENTA N° 7 · Motivo: se arrepintió", "warning",
            new { venta_id = 7, origen = "consulta_ventas", motivo = "se arrepintió" });
        ConsultaVentaService.Auditar("carrito", "vaciar", "", null, "Carrito vaciado", "warning");

        var vm = new ReporteAuditoriaInternaViewModel();
        Assert.Equal(3, vm.CntBitacora);
        Assert.Equal(3, vm.FilasBitacora.Count);

        vm.Pestania = 1;
        var anulacion = Assert.Single(vm.FilasAnulaciones);
        Assert.Equal("se arrepintió", anulacion.Motivo);
        Assert.Equal("admin", anulacion.Login);

        // La venta anulada es sospechosa; el carrito vaciado no, porque hubo venta en los 30 min.
        vm.Pestania = 3;
        var sosp = Assert.Single(vm.FilasSospechosas);
        Assert.Equal("Venta creada y luego anulada", sosp.SospechaTexto);

        vm.Pestania = 4;
        var top = Assert.Single(vm.TopAnuladores);
        Assert.Contains("1 anulación(es) · 100% de sus ventas", top.Stat);
        // El score de sospecha es el conteo de sus eventos sospechosos: la venta creada y luego anulada.
        Assert.Equal("Score sospecha: 1", top.Score);
        Assert.Equal("$ 11.900", vm.BaselineTicket);
        Assert.Equal(1.0, vm.GraficoPorHora.Series[1].Valores.Sum());
    }
}
