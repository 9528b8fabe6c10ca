using PrivoRix.Data;

namespace PrivoRix.Services;

// Lo de BoletaAFactura.Emision.cs que no está en BoletaAFactura.cs: la NC 61 sola, que pide el asistente
// de «A Factura» (ConsultaVentasViewModel) antes de emitir las facturas.
public static partial class BoletaAFactura
{
    /// <summary>Solo la NC 61 que anula la boleta, sin factura. Mensaje de error o null.</summary>
    public static async Task<string?> EmitirNcAsync(long ventaId, string rutCliente,
        Action<string> avance, CancellationToken ct = default)
    {
        if (NoSePuede(ventaId) is { } no) return no;
        // An already pending note counts as success, with nothing issued.
        if (LeerPendiente(ventaId) is not null)
            return null; // ya está emitida: nada que repetir.
        string rut, ciudad, folioBoleta;
        using (var db = Db.Open())
        {
            var emp = Db.Query(db, "SELECT rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
            rut = Convert.ToString(emp?["rut"]) ?? "";
            ciudad = Convert.ToString(emp?["ciudad_sii"]) ?? "";
            folioBoleta = Db.Scalar<string>(db, "SELECT doc_numero FROM ventas WHERE id = $id",
                ("$id", ventaId)) ?? "";
        }
        // Checked before any call to the SII, so a missing setting never leaves a half-done issue.
        if (rut.Trim().Length == 0) return "Falta el RUT de la empresa en Parámetros → Empresa.";
        if (ciudad.Trim().Length == 0) return "Falta la ciudad de la empresa para el SII (Impuestos → Configuración SII).";
        avance("Comprobando la sesión del SII…");
        var inicio = await SiiBridge.AsegurarInicioAsync();
        var estado = await SiiBridge.ComprobarSesionRealAsync();
        if (!inicio.Disponible || !estado.SesionActiva)
            return "Inicia la sesión del SII en Impuestos → Configuración SII y vuelve a intentar.";
        var dat = BoletaSii.DatosParaNota(ventaId);
        avance("Emitiendo en el SII la nota de crédito que anula la boleta N° " + folioBoleta + "…");
        var nota = await SiiBridge.AbrirNotaBoletaAsync(rut, folioBoleta, dat.TipoDte, dat.TotalSinTarjeta,
            dat.FechaEmision, "Se emite factura en su reemplazo", rutCliente, ciudad, dat.Sucursal, ct);
        if (nota.Firma is { Firmada: false } f)
            avance("El SII necesita a la persona: " + f.Mensaje + " Gescom espera la nota de crédito…");
        var (aviso, emi) = await EmisionFacturas.EsperarEmisionAsync(nota.EmisionId, "la nota de crédito", avance, ct);
        if (aviso is not null) return aviso;
        var d = emi!.Representacion;
        var pend = new NcPendiente(emi.Folio,
            d?.FechaIso ?? DateTime.Today.ToString("yyyy-MM-dd"),
            d?.Neto ?? 0, d?.Iva ?? 0, d?.Total ?? dat.TotalSinTarjeta);
        GuardarPendiente(ventaId, pend, emi.Pdf);
        avance($"Nota de crédito N° {emi.Folio} emitida (anula la boleta N° {folioBoleta}).");
        return null;
    }
}
