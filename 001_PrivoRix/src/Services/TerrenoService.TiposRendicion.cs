namespace PrivoRix.Services;
/// <summary>
/// La rendición del trabajador: el gasto que hizo por su cuenta (comida, un
/// bidón de agua, una herramienta o un insumo cuando no había en la bodega) y
/// la prueba en foto.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>Lo que la IA leyó de un documento, en CLP.</summary>
    public sealed record GastoLeido(string Tipo, string Proveedor, string Rut, string Documento,
        string Folio, DateTime? Fecha, double Neto, double Iva, double Total, double Confianza,
        string Modelo, double CostoUsd);

    /// <summary>Lo que se ha gastado de la caja chica, de una vez, en la cabecera.</summary>
    public sealed record Rendicion(long Id, long TrabajadorId, string Trabajador, long? ObraId, string Obra,
        DateTime Fecha, string Tipo, string Proveedor, string Rut, string Documento, string Folio,
        double Neto, double Iva, double Total, bool ConFoto, string Estado, string Origen,
        double Confianza, string Nota, string Motivo)
    {
        /// <summary>
        /// El dinero que SALE de la caja: una Factura con neto se descuenta por
        /// su neto; todo lo demás, por su total.
        /// </summary>
        public double Costo => Documento == "Factura" && Neto > 0 ? Neto : Total;
        /// <summary>
        /// An empty Obra string sends the expense to Despensa instead of a work site. Obra must not
        /// be null, or reading Length throws.
        /// </summary>
        public string Centro => Obra.Length > 0 ? Obra : Despensa;
        public string EstadoNombre => NombreEstadoRendicion(Estado);
    }
}
