using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Prototipo interno para probar el flujo de compras sin tocar la app actual.
/// </summary>
public static partial class PrototipoCompras
{
    // Todo lo que la pantalla necesita para buscar sugerencias y mostrar PDFs y códigos
    // nuevos. Se consulta el maestro una sola vez al armar el índice.
    public sealed partial class IndiceCodigos
    {
        // código de maestro normalizado → candidatos (debería haber 1; 2 sería un código
        // repetido, que detectamos aparte)
        public Dictionary<string, List<Candidato>> Propios { get; }
            = new Dictionary<string, List<Candidato>>();
        // rut normalizado + código de proveedor normalizado → candidatos
        public Dictionary<string, List<Candidato>> DeProveedor { get; }
            = new Dictionary<string, List<Candidato>>();
        // solo código (todos los proveedores)
        public Dictionary<string, List<Candidato>> CualquierProveedor { get; }
            = new Dictionary<string, List<Candidato>>();
        // rut normalizado + descripción de la factura → candidatos. Es el vínculo por
        // NOMBRE cuando el código no coincide: varios códigos viejos del mismo proveedor
        // pueden apuntar al mismo producto, pero siempre repiten la misma descripción.
        public Dictionary<string, List<Candidato>> Descripciones { get; }
            = new Dictionary<string, List<Candidato>>();
        // para la coincidencia difusa por palabras del nombre
        public List<(Candidato Nombre, HashSet<string> Tokens)> Nombres { get; }
            = new List<(Candidato Nombre, HashSet<string> Tokens)>();
        // descripciones de proveedor con su candidato, rut normalizado y nombre del
        // proveedor. Sirve para verlas, buscarlas y detectar descripciones diferentes
        // que apuntan a un mismo producto.
        public List<(Candidato c, string texto, string rut, string etiqueta)> Alias { get; }
            = new List<(Candidato, string, string, string)>();

        public static IndiceCodigos Armar(SqliteConnection cn)
        {
            var indice = new IndiceCodigos();
            foreach (var fila in Db.Query(cn, "SELECT id, codigo, nombre FROM productos WHERE activo = 1 AND es_pack = 0 AND manejainventario = 1"))
            {
                string codigo = CodigoNormal(Convert.ToString(fila["codigo"]));
                // ProtoId is 0 because these come from the master; MaestroId stays positive, so
                // EsDelMaestro holds for them.
                var candidato = new Candidato(Convert.ToInt64(fila["id"]), 0, Convert.ToString(fila["codigo"]) ?? "", Convert.ToString(fila["nombre"]) ?? "");
                // Every active stock product feeds the word match, including those whose code
                // normalizes to empty, and the code is added to the words so typing part of a code
                // also finds the product.
                indice.Nombres.Add((candidato, PalabrasModelo(candidato.Nombre + " " + candidato.Codigo)));
                // Products whose code normalizes to empty are left out of Propios so they cannot
                // all collide under the empty key.
                if (codigo.Length != 0)
                    Agregar(indice.Propios, codigo, candidato);
            }

            // Unlike the first query, this one does not filter on es_pack or manejainventario, so
            // a supplier code may point to a pack or a non-stock product that Propios and Nombres
            // never list.
            foreach (var fila in Db.Query(cn, @"SELECT c.proveedor_rut, IFNULL(c.proveedor_nombre, '') AS proveedor_nombre, c.codigo, IFNULL(c.descripcion, '') AS descripcion,
                                                     p.id, p.codigo AS cod, p.nombre
                                               FROM productos_codigos_proveedor c
                                              JOIN productos p ON p.id = c.producto_id WHERE IFNULL(c.borrado, 0) = 0 AND p.activo = 1"))
            {
                var candidato = new Candidato(Convert.ToInt64(fila["id"]), 0, Convert.ToString(fila["cod"]) ?? "", Convert.ToString(fila["nombre"]) ?? "");
                // The RUT is cleaned so the same supplier written with or without separators
                // shares one key prefix.
                string rut = RutLimpio(Convert.ToString(fila["proveedor_rut"]));
                string descripcion = DescripcionNormal(Convert.ToString(fila["descripcion"]));
                if (descripcion.Length > 0)
                {
                    // The key joins RUT and normalized description with "|", so the same text from
                    // two suppliers stays under separate keys.
                    Agregar(indice.Descripciones, rut + "|" + descripcion, candidato);
                    // Alias keeps the description and supplier name only trimmed, not normalized,
                    // because it is for display and search.
                    indice.Alias.Add((candidato, (Convert.ToString(fila["descripcion"]) ?? "").Trim(), rut,
                        (Convert.ToString(fila["proveedor_nombre"]) ?? "").Trim()));
                }
                string codigo = CodigoNormal(Convert.ToString(fila["codigo"]));
                if (codigo.Length != 0)
                {
                    // Codes go under both keys: DeProveedor for a match with the invoice supplier,
                    // CualquierProveedor as a fallback when that supplier has no such code.
                    Agregar(indice.DeProveedor, rut + "|" + codigo, candidato);
                    Agregar(indice.CualquierProveedor, codigo, candidato);
                }
            }
            return indice;
        }

        // Agrega el candidato bajo la clave, sin repetir el mismo producto del maestro.
        private static void Agregar(Dictionary<string, List<Candidato>> dic, string clave, Candidato candidato)
        {
            if (!dic.TryGetValue(clave, out var lista))
                dic[clave] = lista = new List<Candidato>();
            // The check is by MaestroId, so a product reached through two supplier rows with the
            // same key is listed once; a second entry under Propios can only come from two
            // different products sharing a normalized code.
            if (lista.All(x => x.MaestroId != candidato.MaestroId))
                lista.Add(candidato);
        }
    }

    // Un producto del maestro o uno que creamos desde la compra como prototipo.
    public sealed record Opcion(long Id, string Nombre)
    {
        public override string ToString() => Nombre;
    }

    // El proveedor seleccionado en el prototipo.
    public sealed record Proveedor(string Rut, string Nombre)
    {
        public override string ToString() => $"{Nombre} ({Rut})";
    }

    // Busqueda de producto: produzco un candidato desde cualquier fuente.
    public sealed record Candidato(long MaestroId, long ProtoId, string Codigo, string Nombre)
    {
        // Si MaestroId > 0, es un producto del maestro real. ProtoId es para los nuevos
        // que todavia no se crean por completo.
        public bool EsDelMaestro => MaestroId > 0;
        /// <summary>
        /// A record's with-copy also copies this cached field, so a copy made with a different
        /// Codigo or Nombre would keep the old normalized text until the cache is cleared.
        /// </summary>
        private string? _textoNorm;

        // Cache de versiones normalizadas para no recalcular en cada buscada. Despues del
        // primer accesso queda guardada en memoria.
        public string TextoNorm => _textoNorm ??= BusquedaTexto.SinTildes(Texto).ToUpperInvariant();
        private string? _nombreNorm;
        public string NombreNorm => _nombreNorm ??= BusquedaTexto.SinTildes(Nombre).ToUpperInvariant();
        /// <summary>
        /// With a blank code only the name is shown, so the text never begins with a lone
        /// separator.
        /// </summary>
        public string Texto => string.IsNullOrWhiteSpace(Codigo) ? Nombre : $"{Codigo.Trim()} · {Nombre}";
        public override string ToString() => $"{Codigo} · {Nombre}" + (EsDelMaestro ? "" : " (nuevo)");

    }

    // Un producto propio del prototipo: del maestro o uno que estamos por crear.
    public sealed record ProductoProto(
        long Id, long? MaestroId, string Codigo, string Nombre, string? Categoria,
        string? Subcategoria, long? CategoriaId, long? SubcategoriaId, string Unidad,
        double Stock, double Costo, double CostoPromedio, double PrecioVenta,
        string CodigosProveedor)
    {
        public bool EsDelMaestro => MaestroId != null;
        /// <summary>
        /// A new product is pending when it has no category, or has a category but no subcategory;
        /// a subcategory without a category also counts as pending, because CategoriaId == null
        /// alone decides it.
        /// </summary>
        public bool Pendiente => !EsDelMaestro && (CategoriaId != null && SubcategoriaId == null || CategoriaId == null);
        public string OrigenTexto => EsDelMaestro ? "Maestro" : "Nuevo";
        public string EstadoTexto => EsDelMaestro ? "En el maestro" : Pendiente ? "Falta categoría" : "Listo para crear";
        public string StockTexto => Stock.ToString("#,##0.###", Cl);
        public string CostoTexto => "$" + Costo.ToString("#,##0.##", Cl);
        /// <summary>
        /// A zero or negative price shows as empty instead of "$0".
        /// </summary>
        public string PrecioTexto => PrecioVenta > 0 ? "$" + PrecioVenta.ToString("#,##0", Cl) : "";
        public override string ToString() => $"{Codigo} · {Nombre}";
    }

    // Un código del proveedor guardado en el prototipo.
    public sealed record CodigoProveedor(string Rut, string Nombre, string Codigo);

}
