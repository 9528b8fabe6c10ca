using PrivoRix.Data;
using PrivoRix.Services;
using UglyToad.PdfPig;
using Xunit;

namespace Gescom.Tests;

/// <summary>Pruebas cortas de los servicios en que descansan los trabajos: PDF, corte, RUT, códigos.</summary>
[Collection("Db")]
public class ServiciosTests
{
    [Fact]
    public void Pdf_SeLeeDeVueltaConPdfPig()
    {
        var pdf = new Pdf();
        pdf.Texto(40, 60, "Orden de producción N° 12", 14, true);
        pdf.Rect(40, 80, 200, 30, "#eeeeee", "#000000");
        Code128.Dibujar(pdf, "OP-12", 40, 120, 190, 24);
        CodigoQr.Dibujar(pdf, "OP-12", 260, 110, 66);
        pdf.NuevaPagina();
        pdf.Texto(40, 60, "Página dos: cañería y pingüino", 10);

        var ruta = pdf.Guardar(Path.Combine(Directory.CreateTempSubdirectory("gescom-pdf-").FullName, "prueba.pdf"));

        using var doc = PdfDocument.Open(ruta);
        Assert.Equal(2, doc.NumberOfPages);
        Assert.Contains("Orden de producción N° 12", doc.GetPage(1).Text);
        Assert.Contains("cañería y pingüino", doc.GetPage(2).Text);
    }

    [Fact]
    public void Corte_BarrasConSierraYRetazo()
    {
        // Barras de 6000 mm, sierra de 3 mm, retazos útiles desde 300 mm.
        var mat = new CorteService.Material(1, "Perfil 50x50", true, 6000, 0, 3, 300, false);
        var piezas = Enumerable.Repeat(new CorteService.Pieza("Pata", 2500, 0), 3)
            .Concat(Enumerable.Repeat(new CorteService.Pieza("Travesaño", 900, 0), 2)).ToList();

        var plan = CorteService.Optimizar(mat, piezas, usarRetazos: false);

        Assert.Null(plan.Error);
        Assert.Equal(5, plan.Barras.Sum(b => b.Cortes.Count));
        Assert.Equal(2, plan.BarrasNuevas);
        // Ninguna barra se pasa de largo contando la sierra.
        Assert.All(plan.Barras, b => Assert.True(b.Usado(mat.Kerf) <= b.Largo));
        Assert.Equal(9300, plan.Barras.Sum(b => b.Cortes.Sum(c => c.Largo)));

        var grande = CorteService.Optimizar(mat, [new CorteService.Pieza("Larga", 7000, 0)], false);
        Assert.NotNull(grande.Error);
    }

    [Fact]
    public void Rut_DigitoVerificador()
    {
        Assert.True(ClienteSii.RutValido("76.123.456-0"));
        Assert.True(ClienteSii.RutValido("11.111.111-1"));
        Assert.True(ClienteSii.RutValido("66.666.666-6"));
        Assert.False(ClienteSii.RutValido("76.123.456-1"));
        Assert.False(ClienteSii.RutValido(""));
    }

    [Fact]
    public void Xlsx_NumeroConComaDeMilesYPuntoDecimal()
    {
        Assert.Equal(1234.56, XlsxLector.Numero("1,234.56"));
        Assert.Equal(1234.56, XlsxLector.Numero("1.234,56"));
        Assert.Equal(1.5, XlsxLector.Numero("1,5"));
    }

    [Fact]
    public void Code128_VerificadorYAnchos()
    {
        // Inicio B (104) + O·1 + P·2 + -·3 + 1·4 + 2·5 = 444; 444 mod 103 = 32.
        Assert.Equal(new[] { 104, 47, 48, 13, 17, 18, 32 }, Code128.Valores("OP-12"));
        // Solo dígitos, en número par: conjunto C de a dos. 105 + 12·1 + 34·2 = 185; mod 103 = 82.
        Assert.Equal(new[] { 105, 12, 34, 82 }, Code128.Valores("1234"));
        // 7 símbolos de 11 módulos más la parada de 13; empieza y termina en barra.
        var anchos = Code128.Anchos("OP-12").ToList();
        Assert.Equal(7 * 11 + 13, anchos.Sum());
        Assert.Equal(7 * 6 + 7, anchos.Count);

        var qr = CodigoQr.Matriz("OP-12");
        Assert.Equal(21, qr.GetLength(0));   // versión 1
        // Los tres patrones de posición: esquina con módulo negro y su anillo blanco.
        Assert.True(qr[0, 0] && qr[0, 20] && qr[20, 0] && !qr[1, 1] && qr[3, 3]);
    }
}
