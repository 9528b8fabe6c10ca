/*
 * Decides whether a supplier, keyed by normalized RUT, should be treated as inventory, services or
 * still undecided, and defines the records that carry inbox entries, automatic-run summaries and
 * import rows. Clasificar checks its evidence in a fixed priority: the user's own mark, purchase
 * line counts, the test-invoice set, the business line text, and then the invoice lines. Each step
 * returns a group plus a Spanish reason string for display.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

public static partial class PrototipoCompras
{
    public sealed partial class Clasificador
    {
        /// <summary>
        /// The first matching rule wins, so an explicit user mark overrides any stock history, and
        /// text heuristics only apply to suppliers with no recorded purchases or test-invoice hits.
        /// </summary>
        public Clasificacion Clasificar(string rut, string giro = "", IEnumerable<string>? lineas = null)
        {
            // The same normalized RUT is the key for _marcas, _compras and _prueba, so all three
            // lookups must use it.
            var r = EmparejadorCompras.NormRut(rut);
            if (_marcas.TryGetValue(r, out var usuario))
            {
                if (usuario)
                    return new Clasificacion(Grupo.Inventario, "Marcado por ti: vende productos");
                // A services mark is kept, but if the supplier also appears in _compras the reason
                // warns the user to revisit the mark.
                return new Clasificacion(Grupo.Servicios,
                    _compras.TryGetValue(r, out var nservs)
                        ? $"Marcado como servicios, pero ya te vendió productos con stock ({nservs} líneas en Compras): revisa"
                        : "Marcado por ti: servicios");
            }

            if (_compras.TryGetValue(r, out int n))
            {
                return new Clasificacion(Grupo.Inventario,
                    $"Ya te vendió productos con stock ({n} líneas en Compras)");
            }

            // Una factura de la prueba delata si le sumó stock a algo.
            if (_prueba.Contains(r))
            {
                return new Clasificacion(Grupo.Inventario,
                    "Sumó stock en una factura de la prueba");
            }

            var g = Norm(giro);
            // Any configured service term found as a substring of the normalized giro is enough,
            // and the first match is not used beyond the null test.
            var gg = GirosServicio.FirstOrDefault(x => g.Contains(x));
            if (gg != null)
            {
                return new Clasificacion(Grupo.Servicios,
                    "Su giro es de servicios: " + giro.Trim().ToLowerInvariant());
            }

            var ls = (lineas ?? Array.Empty<string>())
                .Select(Norm)
                .Where(x => x.Length > 0)
                .ToList();
            // Every non-empty line must contain a service word, so one product-like line keeps the
            // supplier undecided, and an empty or null list also falls through.
            if (ls.Count > 0 && ls.All(x => PalabrasServicio.Any(x.Contains)))
            {
                return new Clasificacion(Grupo.Servicios,
                    "Sus líneas son de servicios (cargo fijo, envío, combustible…)");
            }

            return new Clasificacion(Grupo.PorDecidir,
                "Nuevo para Gescom: ¿vende productos?");
        }
    }

    public sealed record FichaBandeja(
        Documento Doc, long CompraId, EtapaBandeja Etapa, string Motivo,
        int Lineas, int Nuevos, int Dudosas)
    {
        public IReadOnlyList<LineaBandeja> Detalle { get; init; } = Array.Empty<LineaBandeja>();
    }

    public sealed record LineaBandeja(
        int Indice, string Descripcion, string Producto, string Cantidad,
        double Costo, bool Inventariable, bool Nuevo);

    public sealed record ResultadoAutomatico(
        int Ingresadas, int Lineas, int Nuevos, int PorRevisar,
        IReadOnlyList<string> Motivos)
    {
        /// <summary>
        /// For example, Ingresadas=2, Lineas=5, Nuevos=1, PorRevisar=0 gives only the reconciled
        /// sentence. With Ingresadas=0 and PorRevisar=4, the text starts with a space, lists three
        /// reasons and appends "; …".
        /// </summary>
        public string Texto => Ingresadas == 0 && PorRevisar == 0 ? ""
            : (Ingresadas > 0
                ? $"Conciliadas solas: {Ingresadas} factura(s), {Lineas} línea(s), {Nuevos} producto(s) nuevo(s)."
                : "")
            + (PorRevisar > 0
                ? $" Quedan {PorRevisar} por revisar en Subida masiva ("
                  + string.Join("; ", Motivos.Take(3)) + (Motivos.Count > 3 ? "; …" : "") + ")."
                : "");
    }

    private sealed record Foto(double Stock, double Costo, double Promedio);

    public sealed partial record Importacion(
        long Id, string Fecha, string Proveedor, string Folio,
        int Lineas, int Existentes, int Nuevos, int Pendientes, double Neto,
        string Tipo = "", string Estado = "INGRESADA", string Usuario = "",
        string Lote = "", string Archivo = "")
    {
        public string NetoTexto => "$" + Neto.ToString("#,##0", Cl);
        /// <summary>
        /// Only the exact state "DESHECHA" counts as undone, so any other value reads as active.
        /// </summary>
        public bool Activa => Estado != "DESHECHA";
        public string EstadoTexto => Activa ? "Ingresada" : "Deshecha";
        public string TipoCorto => PrototipoCompras.TipoCorto(Tipo);
        /// <summary>
        /// If Fecha does not parse, the raw stored string is shown unchanged.
        /// </summary>
        public string FechaTexto =>
            DateTime.TryParse(Fecha, out var d) ? d.ToString("dd-MM-yyyy HH:mm") : Fecha;
    }
}
