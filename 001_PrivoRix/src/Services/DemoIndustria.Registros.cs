/*
 * Nested records in DemoIndustria hold one industry's demo data: a Rubro bundles centers, stages,
 * inputs, products with recipes, quality points, operators, clients and maintenance plans, with
 * cross-references made through plain strings.
 */
namespace PrivoRix.Services;

public static partial class DemoIndustria
{
    public sealed partial record Insumo(string Cod, string Nombre, string Unidad,
        double Costo, string Proveedor);
    /// <summary>VenceDias>0 => el producto terminado tiene fecha de
    /// vencimiento.</summary>
    public sealed record Producto(string Cod, string Nombre, string Unidad,
        double Precio, double LoteMin, double LoteMax,
        double Factor, string Perfil,
        (string Insumo, double Cantidad)[] Receta, int VenceDias = 0);
    /// <summary>
    /// Min and Max are nullable, so a quality point can have only one bound or none, and Unidad
    /// defaults to empty.
    /// </summary>
    public sealed record Punto(string Etapa, string Nombre, string Tipo,
        string Unidad = "", double? Min = null, double? Max = null);
    /// <summary>
    /// Perfiles, Mantenciones, Calidad and Instruccion name stages only as strings, and nothing in
    /// this record checks them against Etapas; Instruccion is a single tuple, so each Rubro carries
    /// one instruction.
    /// </summary>
    public sealed record Rubro(string Nombre, string Color,
        Centro[] Centros,
        Etapa[] Etapas,
        (string Rol, string[] Etapas)[] Perfiles,
        Insumo[] Insumos, Producto[] Productos,
        Punto[] Calidad,
        (string Nombre, double PagoHora)[] Operarios,
        string[] Clientes,
        // etapa, componente, intervalo, duración(h)
        (string Etapa, string Componente, int Horas, double Duracion)[] Mantenciones,
        (string Etapa, string Texto) Instruccion);
}
