namespace PrivoRix.Services;
/// <summary>
/// La rendición del trabajador: el gasto que hizo por su cuenta (comida, un
/// bidón de agua, una herramienta o un insumo cuando no había en la bodega) y
/// la prueba en foto.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>
    /// La eficiencia de un trabajador: horas estimadas contra reales, tareas en
    /// plazo y uso de material, resumidas en un puntaje.
    /// </summary>
    public sealed partial record Eficiencia(long TrabajadorId, string Trabajador, string Cargo, int Tareas,
        int Obras, double HorasEstimadas, double HorasReales, double IndiceTiempo, double EnPlazoPct,
        double? IndiceMaterial, double Puntaje, bool PocosDatos);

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
    }

    /// Una línea del guía: lo que se despachó y va al documento.
    public sealed partial record LineaGuia(long? ProductoId, string Codigo, string Descripcion, string Unidad,
        double Cantidad, double NetoUnitario)
    {
        /// <summary>
        /// Rounds to whole pesos. Math.Round uses banker's rounding by default, so a half goes to
        /// the even number: 3 × 1250.5 = 3751.5 becomes 3752, but 1 × 2.5 becomes 2. Summing line
        /// totals can therefore differ from rounding the grand total once.
        /// </summary>
        public double Neto => Math.Round(Cantidad * NetoUnitario);
    }
}
