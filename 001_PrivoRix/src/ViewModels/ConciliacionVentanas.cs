/*
 * View-model rows for an Avalonia UI, each wrapping a service record and deriving display text,
 * brushes and icon geometry from it on every read. EtapaRow, IconoEtapaOpcion and
 * ProveedorConciliacion also hold observable state of their own. ProveedorConciliacion turns a
 * chosen option string into a three-way inventory answer and reports changes through a callback
 * only after Listo() has been called.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // Fila de una etapa de la fábrica.
    public partial class EtapaRow : ObservableObject
    {
        public FabricaService.Etapa E { get; init; } = null!;
        public string Nombre => E.Nombre;
        /// <summary>
        /// A new brush is built from the stage's color string on every read.
        /// </summary>
        public IBrush Muestra => new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(E.Color));
        public StreamGeometry Icono => IconoEtapaGeo.De(E.Icono);
        public IBrush IconoFondo => IconoEtapaGeo.Pincel(E.Color, 0.18);
        public string EstadoTxt => E.Activo ? "Activa" : "Inactiva";
        public IBrush EstadoFg => E.Activo ? Paleta.Verde : Paleta.Gris;
        /// <summary>
        /// Example: MinEstandar 2.46 and MinPreparacion 10 give "2.5 min por kg o unidad + 10 min
        /// de preparación". A zero standard yields "sin tiempo estándar", and the preparation part
        /// is added only when it is above zero.
        /// </summary>
        public string EstandarTxt => (E.MinEstandar > 0
            ? E.MinEstandar.ToString("0.#", InvComun.Cl) + " min por kg o unidad"
            : "sin tiempo estándar")
            + (E.MinPreparacion > 0
                ? " + " + E.MinPreparacion.ToString("0.#", InvComun.Cl) + " min de preparación" : "");
        public IBrush EstandarFg => E.MinEstandar > 0 ? Paleta.Azul : Paleta.Gris;
        /// <summary>
        /// The toolkit generates the CaeArriba and CaeAbajo properties from these fields and raises
        /// change notifications for them.
        /// </summary>
        [ObservableProperty] private bool _caeArriba;
        [ObservableProperty] private bool _caeAbajo;
    }

    // Fila del tiempo estándar de un producto.
    public class EstandarProductoRow
    {
        public RendimientoService.EstandarProducto S { get; init; } = null!;
        public string Producto => S.Producto;
        public string MinutosTxt => S.Minutos.ToString("0.#", InvComun.Cl) + " min por " + S.Unidad;
    }

    // Fila de un operario.
    public class OperarioRow
    {
        public FabricaService.Operario O { get; init; } = null!;
        public string Nombre => O.Nombre;
        /// <summary>
        /// A cost of zero or less shows a placeholder instead of an amount.
        /// </summary>
        public string CostoTxt => O.CostoHora > 0 ? "$" + InvComun.N0(O.CostoHora) : "— (sin costo)";
        public string EstadoTxt => O.Activo ? "Activo" : "Inactivo";
        public IBrush EstadoFg => O.Activo ? Paleta.Verde : Paleta.Gris;
    }

    // Opción de icono para una etapa de la fábrica.
    public partial class IconoEtapaOpcion : ObservableObject
    {
        public string Clave { get; init; } = "";
        public string Nombre { get; init; } = "";
        public StreamGeometry Icono => IconoEtapaGeo.De(Clave);
        /// <summary>
        /// The toolkit generates the observable Elegido and Sugerido properties.
        /// </summary>
        [ObservableProperty] private bool _elegido;
        [ObservableProperty] private bool _sugerido;
    }

    // Un proveedor con facturas por conciliar; Inventario traduce la opción
    // elegida (null = Sin decidir).
    public partial class ProveedorConciliacion : ObservableObject
    {
        public string Rut { get; init; } = "";
        public string Nombre { get; init; } = "";
        public int Facturas { get; init; }       // por conciliar
        public int Pendientes { get; init; }     // líneas por conciliar
        public string Ejemplos { get; init; } = "";
        public bool PareceServicio { get; init; }

        /// <summary>
        /// Position matters: index 0 is the default state and the null answer, and indexes 1 and 2
        /// map to true and false.
        /// </summary>
        public static readonly List<string> Opciones =
        [
            "Sin decidir", "Sí, compro inventario", "No (servicios: luz, arriendo…)"
        ];
        [ObservableProperty] private string _estado = Opciones[0];
        private bool _cargando = true;          // hasta Listo() no avisa los cambios

        /// <summary>
        /// Any string outside Opciones[1] and Opciones[2] also yields null.
        /// </summary>
        public bool? Inventario => Estado == Opciones[1] ? true
            : Estado == Opciones[2] ? false : null;
        public string Detalle => $"{Facturas} factura(s) · {Pendientes} línea(s) por conciliar";

        internal System.Action<ProveedorConciliacion>? AlCambiar;
        /// <summary>
        /// Every assignment through Estado runs this hook, so the flag keeps initial loading from
        /// firing AlCambiar.
        /// </summary>
        partial void OnEstadoChanged(string value)
        {
            if (!_cargando) AlCambiar?.Invoke(this);
        }
        /// <summary>
        /// Call this after setting the loaded Estado. Until then, no user change reaches AlCambiar.
        /// </summary>
        public void Listo() => _cargando = false;
    }
}
