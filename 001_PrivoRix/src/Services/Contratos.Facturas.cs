using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Contratos generados desde la ficha del postulante: cada uno lleva un número
/// (código de factura) que se registra en <c>contrato_facturas</c> antes de
/// armar el PDF, para que no se repita aunque algo falle después.
/// </summary>
public static partial class Contratos
{
    /// <summary>Clave del campo manual que lleva el número del contrato ({{CODIGO_FACTURA}}).</summary>
    public const string Cod = "CODIGO_FACTURA";

    /// <summary>Al abrir el PDF recién generado; por omisión lo abre el sistema.</summary>
    public static Action<string> AlAbrir { get; set; } = ruta => Plataforma.AbrirEnSistema(ruta);

    /// <summary>Carpeta de respaldo de los contratos generados; "" si no hay una configurada.</summary>
    public static string CarpetaRespaldo() => Prefs.GetTexto("contratos_carpeta_respaldo", "").Trim();

    /// <summary>El número siguiente al mayor registrado, con cuatro cifras (0001, 0002…).</summary>
    public static string SiguienteCodigoFactura()
    {
        using var cn = Db.Open();
        var max = Db.Scalar<long>(cn,
            "SELECT COALESCE(MAX(CAST(codigo AS INTEGER)), 0) FROM contrato_facturas WHERE borrado = 0");
        return (max + 1).ToString("D4", CultureInfo.InvariantCulture);
    }

    /// <summary>Registra el número del contrato; un número ya usado se rechaza.</summary>
    public static (long Id, string? Error) RegistrarFactura(string codigo, long postulanteId, long plantillaId,
        long usuarioId, string usuario)
    {
        codigo = (codigo ?? "").Trim();
        if (codigo.Length == 0) return (0, "Falta el número del contrato.");
        using var cn = Db.Open();
        var usado = Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM contrato_facturas WHERE codigo = $c AND borrado = 0", ("$c", codigo));
        if (usado > 0) return (0, "El número " + codigo + " ya fue usado en otro contrato.");
        Db.Execute(cn,
            "INSERT INTO contrato_facturas (codigo, postulante_id, plantilla_id, usuario_id, usuario) " +
            "VALUES ($c, $p, $pl, $u, $un)",
            ("$c", codigo), ("$p", postulanteId), ("$pl", plantillaId), ("$u", usuarioId), ("$un", usuario ?? ""));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>
    /// Arma el PDF del contrato con la plantilla resuelta (trabajador, empresa, sucursal y campos
    /// manuales), lo deja donde se guardan los documentos y, si hay carpeta de respaldo, lo copia
    /// ahí. Anota el archivo en el registro del número. PdfRespaldo queda "" si no se copió.
    /// </summary>
    public static (string PdfEscritorio, string PdfRespaldo) GenerarPdf(Plantilla plantilla, DatosTrabajador trabajador,
        DatosEmpresa empresa, DatosSucursal? sucursal, IReadOnlyDictionary<string, string> manuales,
        long facturaId, string carpetaRespaldo)
    {
        var contenido = Reemplazar(plantilla.Contenido, trabajador, empresa, sucursal, manuales);
        var codigo = manuales.TryGetValue(Cod, out var c) ? c : "";
        var titulo = (plantilla.Titulo.Length > 0 ? plantilla.Titulo : plantilla.Nombre)
            + (codigo.Length > 0 ? " " + codigo : "");
        var pdf = ContratoPdf.Generar(titulo, contenido, empresa.Nombre, empresa.Direccion, trabajador.NombreCompleto);

        var respaldo = "";
        if (carpetaRespaldo.Length > 0)
        {
            try
            {
                var destino = Path.Combine(carpetaRespaldo, Path.GetFileName(pdf));
                File.Copy(pdf, destino, overwrite: true);
                respaldo = destino;
            }
            catch (Exception ex) { Bitacora.Escribir("Contratos.GenerarPdf (respaldo)", ex); }
        }

        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE contrato_facturas SET archivo_pdf = $a WHERE id = $id",
            ("$a", pdf), ("$id", facturaId));
        return (pdf, respaldo);
    }
}
