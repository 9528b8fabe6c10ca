namespace PrivoRix.Services;

/// <summary>Factura de compra lista para mostrar.</summary>
public class FacturaCompraFila
{
    public long Id { get; init; }
    public string FechaIso { get; init; } = "";
    public string Fecha { get; init; } = "";
    public string Rut { get; init; } = "";
    public string RazonSocial { get; init; } = "";
    public string Giro { get; init; } = "";
    public string TipoDoc { get; init; } = "";
    public string Folio { get; init; } = "";
    public double FolioNum { get; init; }
    public double Neto { get; init; }
    public double Iva { get; init; }
    public double Extras { get; init; }
    public double Total { get; init; }
    public string Pago { get; init; } = "";
    public double Adeudado { get; init; }
    public string MedioPago { get; init; } = "";
    public bool EsManual { get; init; }
    public long FacturaRefId { get; init; }
    public string FolioRef { get; init; } = "";
    public bool PorCompletar { get; init; }
    public string Visado { get; init; } = "";
    /// <summary>Pendiente de visto bueno.</summary>
    public bool PorVisar => Visado == "PENDIENTE";
    public string TipoGasto { get; init; } = "";
}

/// <summary>Totales del listado filtrado (fila de totales de la grilla).</summary>
public class TotalesFacturas
{
    /// <summary>
    /// These are public fields rather than properties so they can be accumulated in place while the
    /// list is summed.
    /// </summary>
    public double Neto, Iva, Extras, Total, Creditos, Adeudado;
}

/// <summary>Una línea de detalle de una factura importada.</summary>
public class DetalleFacturaLinea
{
    public string Descripcion { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Detalle { get; init; } = "";
    public double Cantidad { get; init; }
    public double Neto { get; init; }
    public double Subtotal { get; init; }
}

/// <summary>
/// Resultado de una importación, para mostrar el resumen al operador.
/// </summary>
public class ResultadoImportacion
{
    /// <summary>
    /// These counters are filled in during the import and then only read back for the summary.
    /// </summary>
    public int Importados, Duplicados, ErroresFormato, SinDte, Completados;
    public List<string> Errores { get; } = new();
    public List<string> Advertencias { get; } = new();
    public List<string> Info { get; } = new();
    /// <summary>
    /// Each entry pairs an issuer's RUT with a mail address and subject, kept separately from the
    /// text lists so they can be acted on.
    /// </summary>
    public List<(string Rut, string Correo, string Asunto)> CorreosEmisor { get; } = new();
}
