using System;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Controls;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila de la tabla de clientes (vista desde BD).</summary>
public class ClienteRow
{
    public long Id { get; set; }
    public string Rut { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Giro { get; set; } = "";
    public string Comuna { get; set; } = "";
    public string Contacto { get; set; } = "";
    public string Email { get; set; } = "";
    public string Notas { get; set; } = "";
    /// <summary>Deuda vigente redondeada (0 = sin deuda).</summary>
    public double Deuda { get; set; }

    /// <summary>Deuda para la columna: "$6.902" o guion si no debe.</summary>
    public string DeudaTexto =>
        Deuda > 0 ? "$" + Math.Round(Deuda).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) : "—";

    /// <summary>Venta total al cliente.</summary>
    public double Vendido { get; set; }

    /// <summary>Nombre de categoría (vacío = sin estado). Color en hexadecimal #RRGGBB.</summary>
    public string CategoriaNombre { get; set; } = "";
    /// <summary>
    /// If this is not a colour Color.TryParse accepts, EstadoPunto falls back to transparent
    /// instead of throwing.
    /// </summary>
    public string CategoriaColor { get; set; } = "";

    /// <summary>Mapas de una ubicación (vacío = sin registrar).</summary>
    public string UbicacionMapas { get; set; } = "";

    /// <summary>Etapa de venta en que está el cliente ("" = no está en el pipeline).</summary>
    public string PipelineEstado { get; set; } = "";

    /// <summary>Si está, el cliente entra al flujo automático de seguimiento (por defecto sí).</summary>
    public bool Seguimiento { get; set; } = true;

    /// <summary>
    /// Foreign keys for editing. The display text lives in Comuna and CategoriaNombre, which are
    /// kept separately.
    /// </summary>
    public long ComunaId { get; set; }
    public long CategoriaId { get; set; }
    public long DiasPlazo { get; set; }

    /// <summary>Desactivado (baja lógica): no aparece en listados ni ventas, pero se conserva.</summary>
    public bool Activo { get; set; }
    /// <summary>
    /// Three wordings of the same flag for different columns and labels. Changing Activo changes
    /// all of them.
    /// </summary>
    public string ActivoTexto => Activo ? "Sí" : "No";
    public string EstadoTexto => Activo ? "Activo" : "Inactivo";

    /// <summary>Vigencia para la tabla: "Vigente" o "Inactivo".</summary>
    public string VigenciaTexto => Activo ? "Vigente" : "Inactivo";

    // ---- Estado de venta: punto + fondo en la tabla ----

    /// <summary>Si el cliente tiene categoría/estado asignado.</summary>
    public bool TieneEstado => CategoriaNombre.Length > 0;

    /// <summary>Texto informativo del estado.</summary>
    public string EstadoNombre => TieneEstado ? CategoriaNombre : "Sin estado";

    /// <summary>Círculo del color del estado en la tabla (transparente si no tiene).</summary>
    public IBrush EstadoPunto => TieneEstado && Color.TryParse(CategoriaColor, out var c)
        ? new SolidColorBrush(c)
        : Brushes.Transparent;

    /// <summary>Fondo de la fila según el color del estado.</summary>
    public IBrush EstadoFondo => EstadoCliente.Fondo(CategoriaColor);

    // ---- Ubicación: check verde si está registrada ----

    /// <summary>Hay ubicación geográfica registrada (link o puntos del mapa).</summary>
    public bool TieneUbicacion => UbicacionMapas.Trim().Length > 0 || CantidadUbicaciones > 0;

    /// <summary>Cuántos puntos de ubicación registrados (varias sedes); se muestra en la tabla.</summary>
    public int CantidadUbicaciones { get; set; }

    // Para los botones de 📞/✉ en la tabla (pierden sentido si está desactivado):
    public bool Inactivo => !Activo;
    /// <summary>Un cliente desactivado se ve atenuado en la tabla.</summary>
    public double Opacidad => Activo ? 1.0 : 0.55;
    /// <summary>Texto del botón activar/desactivar según el estado actual.</summary>
    public string TituloToggle => Activo ? "Desactivar" : "Activar";

    /// <summary>Solo dígitos del teléfono (para wa.me).</summary>
    public string TelefonoDigitos => new((Telefono ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// True only when the phone has at least one digit, so "+56 (9)" still counts but "s/n" does
    /// not.
    /// </summary>
    public bool TieneTelefono => TelefonoDigitos.Length > 0;
    public string WhatsAppUrl => TieneTelefono ? "https://wa.me/" + TelefonoDigitos : "";
    public bool TieneEmail => (Email ?? "").Trim().Length > 0;
    public string MailtoUrl => TieneEmail ? "mailto:" + Email.Trim() : "";
    /// <summary>
    /// An empty Rut drops the separator, giving just the name instead of a dangling " — ".
    /// </summary>
    public string RutYNombre => (Rut.Length > 0 ? Rut + " — " : "") + Nombre;
}

public class CategoriaClienteRow
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// New categories start with this blue until the user picks another colour.
    /// </summary>
    public string Color { get; set; } = "#1e90ff";

    /// <summary>Emoji del marcador según el color elegido (🟢🟡🟠🔵⚪🔴🟣🟤⚫). Solo la pastilla del filtro.</summary>
    public string Emoji => ClientesViewModel.EmojiDeColor(Color);

    /// <summary>Estado fijo del sistema: no se puede cambiar ni borrar.</summary>
    public bool EsFijo => EstadoCliente.EsFijo(Nombre);
    /// <summary>
    /// Negated copy of EsFijo so the view can bind IsEnabled directly without a converter.
    /// </summary>
    public bool SePuedeCambiar => !EsFijo;
}

public class GiroRow
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public bool Activo { get; set; } = true;

    /// <summary>
    /// Same pattern as ClienteRow: a negated flag, opacity 0.55 for inactive rows, and the toggle
    /// caption all derive from Activo.
    /// </summary>
    public bool Inactivo => !Activo;
    public double Opacidad => Activo ? 1.0 : 0.55;
    public string TituloToggle => Activo ? "Desactivar" : "Activar";
}

/// <summary>
/// Marcador de color reutilizable: color guardado en hexadecimal + Elegido para el clic.
/// El borde azul SOLO refleja el estado Elegido; así queda bien en claro y en oscuro.
/// </summary>
public partial class PinItem : ObservableObject
{
    /// <summary>
    /// Set only at creation. Only Elegido raises change notifications, so Color and Nombre must not
    /// be changed after the item is shown.
    /// </summary>
    public string Color { get; init; } = "";
    public string Nombre { get; init; } = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Borde))]
    private bool _elegido;

    /// <summary>
    /// Recomputed through the NotifyPropertyChangedFor on _elegido. A new property that depends on
    /// Elegido needs its own entry there too.
    /// </summary>
    public IBrush Borde => Elegido ? Paleta.Azul : Brushes.Transparent;
}
/// <summary>Una compra/venta del producto en la pestaña Historial.</summary>
public class HistorialRow
{
    public string FechaIso { get; set; } = "";
    public string Fecha => InvComun.Fecha(FechaIso);
    public string Codigo { get; set; } = "";
    public string Producto { get; set; } = "";
    public double CantidadNum { get; set; }
    public double PrecioNum { get; set; }
    public double SubtotalNum { get; set; }
    /// <summary>
    /// Up to two decimals with the comma separator and no trailing zeros, so 2.5 shows as "2,5" and
    /// 3 shows as "3".
    /// </summary>
    public string Cantidad => CantidadNum.ToString("0.##", InvComun.Cl);
    public string Precio => "$" + InvComun.N0(PrecioNum);
    public string Subtotal => "$" + InvComun.N0(SubtotalNum);
}

/// <summary>Un pago, abono o ajuste de la pestaña Pagos.</summary>
public class PagoClienteRow
{
    public string FechaIso { get; set; } = "";
    /// <summary>
    /// The date is kept in ISO form for sorting, and only this derived text is shown in the table.
    /// </summary>
    public string Fecha => InvComun.Fecha(FechaIso);
    public long VentaId { get; set; }
    public double MontoNum { get; set; }
    public double AdeudadoNum { get; set; }
    public string MedioPago { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Monto => "$" + InvComun.N0(MontoNum);
    public string Adeudado => "$" + InvComun.N0(AdeudadoNum);
}
