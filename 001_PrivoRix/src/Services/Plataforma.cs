using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrivoRix.Services;

/// <summary>
/// Lo que se necesita por sistema operativo y no es lógica de negocio se resuelve
/// acá, mediante interfaces. El resto del programa llama a esto sin preguntarse por
/// la plataforma.
/// </summary>
public static class Plataforma
{
    /// <summary>Si es un teléfono.</summary>
    public static bool EsTelefono { get; set; } = OperatingSystem.IsIOS() || OperatingSystem.IsAndroid();

    /// <summary>El nombre del equipo, o un texto por defecto.</summary>
    public static Func<string> NombreEquipo { get; set; } = () =>
    {
        // A platform can replace this whole delegate; the try only guards this default.
        try
        {
            // Reading the machine name can throw, for example when the platform does not support
            // it; the fallback keeps startup from failing over a display name.
            return Environment.MachineName;
        }
        catch
        {
            // This fixed text is the same on every device, so it cannot tell two machines apart
            // when both fall back.
            return "equipo";
        }
    };

    /// <summary>Lo que se muestra en pantalla antes de imprimir el voucher, si la plataforma puede.</summary>
    public static Action<string> MostrarVoucherTexto { get; set; } = _ => { };

    /// <summary>
    /// Lo que se muestra en pantalla antes de imprimir el voucher, cuando lo que hay
    /// que mostrar es el de una venta que ya está guardada.
    /// </summary>
    public static Action<long> MostrarVoucherVenta { get; set; } = _ => { };

    /// <summary>
    /// La ventana de alta de un cliente nuevo. Devuelve lo que la plataforma
    /// arma, o nulo si el usuario se arrepintió.
    /// </summary>
    public static Func<Task<object>> CrearCliente { get; set; } = () => Task.FromResult<object>(null);

    /// <summary>La ventana de alta de un proveedor nuevo. Igual que <see cref="CrearCliente"/>.</summary>
    public static Func<Task<object>> CrearProveedor { get; set; } = () => Task.FromResult<object>(null);

    /// <summary>
    /// Cierra el programa y lo vuelve a abrir. Hace falta tras cambiar una opción que
    /// la ventana principal lee al crearse. Si no está cableado, no reinicia nada y la
    /// app sigue andando como siempre.
    /// </summary>
    public static Action ReiniciarAplicacion { get; set; } = () => { };

    /// <summary>El selector de un solo archivo. Lo arma la plataforma.</summary>
    public static Func<string, string, Task<string>> ElegirArchivo { get; set; } = (_, _) =>
        Task.FromResult<string>(null);

    /// <summary>
    /// El selector de archivos: devuelve lo que el usuario marcó. Por defecto usa
    /// <see cref="ElegirArchivo"/> y devuelve uno solo o ninguno.
    /// </summary>
    public static Func<string, string, Task<IReadOnlyList<string>>> ElegirArchivos { get; set; } =
        async (titulo, ext) =>
        {
            // When ElegirArchivo is replaced at run time, this default follows the new picker,
            // because it reads the property on each call instead of keeping the old delegate.
            var uno = await ElegirArchivo(titulo, ext);
            // Cancelling yields an empty list, never null, so callers can loop over the result
            // without checking for null first.
            return uno is null ? Array.Empty<string>() : new[] { uno };
        };

    /// <summary>
    /// Pide dónde guardar y con qué nombre. Devuelve la ruta elegida o nulo si el
    /// usuario canceló.
    /// </summary>
    public static Func<string, string, Task<string>> ElegirDondeGuardar { get; set; } = (_, _) =>
        Task.FromResult<string>(null);

    /// <summary>
    /// Abre el detalle de una compra de cuentas a pagar. Cada plataforma navega a su
    /// propia pantalla de detalle pasándole la compra; acá solo se declara la capacidad.
    /// El parámetro va como object para no acoplar Plataforma al tipo del modelo de cada ventana.
    /// </summary>
    public static Func<object, Task> AbrirDetalleCompra { get; set; } = _ => Task.CompletedTask;

    /// <summary>
    /// Cierra el programa. Lo cablea la plataforma; por defecto no hace nada.
    /// </summary>
    public static Action CerrarAplicacion { get; set; } = () => { };

    /// <summary>
    /// Abre un archivo (path local) con la app/visor por defecto del sistema operativo.
    /// </summary>
    public static Action<string> AbrirEnSistema { get; set; } = _ => { };

    /// <summary>
    /// Muestra un archivo (path local) donde corresponda por plataforma.
    /// </summary>
    public static Action<string> EntregarArchivo { get; set; } = _ => { };

    /// <summary>Se dispara cuando la app vuelve a primer plano.</summary>
    public static event Action VolvioAPrimerPlano;
    /// <summary>
    /// With no subscribers the event is null and the ?. makes this a no-op, so a platform may
    /// report coming to the foreground before any screen has subscribed.
    /// </summary>
    public static void AvisarPrimerPlano() => VolvioAPrimerPlano?.Invoke();

    /// <summary>La vista previa antes de imprimir. La arma la plataforma.</summary>
    public static Action<byte[], string, Func<Task<string>>, long> MostrarVistaPreviaImpresion { get; set; }

    /// <summary>Pregunta el GPS.</summary>
    public static Func<Task<(double lat, double lon, double radio)?>> ObtenerUbicacion { get; set; }

    /// <summary>Saca una foto y devuelve la ruta del jpg.</summary>
    public static Func<Task<string>> TomarFoto { get; set; }

    /// <summary>Manda un texto a donde el usuario quiera guardarlo. La plataforma dice cómo.</summary>
    public static Action<string> CompartirTexto { get; set; }

    /// <summary>
    /// Lee y guarda secretos que algunas versiones cifran con la DPAPI de Windows. Si el
    /// archivo ya tiene texto cifrado adentro, tienen que poder abrirlo.
    /// </summary>
    public static Func<string, string> LeerSecreto { get; set; }
    /// <summary>
    /// Unlike the members above, these last delegates have no default and stay null until a
    /// platform assigns them, so calling one on a platform that never wires it throws
    /// NullReferenceException.
    /// </summary>
    public static Action<string, string> GuardarSecreto { get; set; }
}
