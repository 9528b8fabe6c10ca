using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

namespace PrivoRix.Controls;

/// <summary>
/// En macOS, Avalonia pinta con Metal y Core Animation convierte sus capas del espacio de color del
/// panel al espacio del monitor, así que un color fijo de la UI llega desplazado en un monitor amplio
/// (Display P3).
/// La ventana queda con espacio de color sRGB (propiedad de AppKit, `NSWindow.colorSpace`) y cada capa
/// Metal de la vista queda fijada a sRGB, con lo que la conversión a pantalla es la identidad.
/// Sólo usa `setColorspace:` de CAMetalLayer; nunca `setContentsFormat:`.
/// Apagable con variable de entorno GESCOM_COLOR=sin si algún día hiciera falta comparar.
/// </summary>
public static class ColorFijoMac
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    // Los selectores nombran colorSpace y colorspace: libobjc distingue mayúsculas.
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string nombre);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string nombre);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr MsgPtr(IntPtr receptor, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr MsgPtrLong(IntPtr receptor, IntPtr selector, long indice);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void MsgVoidPtr(IntPtr receptor, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte MsgBytePtr(IntPtr receptor, IntPtr selector, IntPtr arg);

    private static bool _enganchado;

    public static void Enganchar()
    {
        if (_enganchado || !OperatingSystem.IsMacOS()) return;
        // GESCOM_COLOR=sin turns the whole hook off. The check is case-insensitive.
        if (string.Equals(Environment.GetEnvironmentVariable("GESCOM_COLOR"), "sin", StringComparison.OrdinalIgnoreCase)) return;
        // The flag makes the class handler register only once, even if Enganchar is called again.
        _enganchado = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) =>
        {
            // Se aplica al abrir la ventana y se reintenta más tarde, por si las capas Metal se crean
            // después; al cambiar de tamaño se vuelve a aplicar.
            Aplicar(w);
            // These are delayed retries that catch Metal layers created after the window opens.
            DispatcherTimer.RunOnce(() => Aplicar(w), TimeSpan.FromMilliseconds(400));
            DispatcherTimer.RunOnce(() => Aplicar(w), TimeSpan.FromSeconds(2));
            // Each resize schedules another pass, because new layers may appear when the view is
            // resized.
            w.Resized += (_, _) => DispatcherTimer.RunOnce(() => Aplicar(w), TimeSpan.FromMilliseconds(250));
        });
    }

    /// <summary>Cuántas capas de Metal se fijaron la última vez.</summary>
    public static int UltimasCapas { get; private set; }

    public static void Aplicar(TopLevel t)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            var handle = t.TryGetPlatformHandle() as IMacOSTopLevelPlatformHandle;
            if (handle is null) return;
            var clase = objc_getClass("NSColorSpace");
            // Ventana en sRGB; si el mensaje devuelve nil no se hace nada.
            var srgb = MsgPtr(clase, Sel("sRGBColorSpace"));
            // Without an sRGB NSColorSpace there is nothing to apply, so the window and the layers
            // are left untouched.
            if (srgb == IntPtr.Zero) return;
            if (handle.NSWindow != IntPtr.Zero)
                MsgVoidPtr(handle.NSWindow, Sel("setColorSpace:"), srgb);
            // The layers need a CGColorSpaceRef rather than the NSColorSpace object.
            var cg = MsgPtr(srgb, Sel("CGColorSpace")); // CGColorSpaceRef de NSColorSpace.CGColorSpace
            int capas = 0;
            if (handle.NSView != IntPtr.Zero)
            {
                RecorrerVista(handle.NSView, cg, ref capas, 0);
                // The content view is walked as well when it differs from the handle's view, so
                // layers under either one get fixed.
                var contenido = handle.NSWindow != IntPtr.Zero
                    ? MsgPtr(handle.NSWindow, Sel("contentView"))
                    : IntPtr.Zero;
                if (contenido != IntPtr.Zero && contenido != handle.NSView)
                    RecorrerVista(contenido, cg, ref capas, 0);
            }
            UltimasCapas = capas;
            // GESCOM_COLOR=ver logs how many layers were set, which helps when checking the
            // result.
            if (string.Equals(Environment.GetEnvironmentVariable("GESCOM_COLOR"), "ver", StringComparison.OrdinalIgnoreCase))
                Console.Error.WriteLine($"[ColorFijoMac] {t.GetType().Name}: ventana sRGB, {capas} capa(s) de Metal en sRGB");
        }
        catch { /* si el runtime de ObjC no estuviera, el color quedaba como está; no es fatal */ }
    }

    // Las vistas nativas no son alcanzables por el árbol lógico, así que se baja por capas.
    private static void RecorrerVista(IntPtr vista, IntPtr cg, ref int capas, int nivel)
    {
        // Depth stops after 8 levels and at most 64 children per level, which bounds the walk on
        // deep native trees.
        if (vista == IntPtr.Zero || nivel > 8) return;
        if (MsgPtr(vista, Sel("layer")) is var capa && capa != IntPtr.Zero)
            RecorrerCapa(capa, cg, ref capas, 0);
        var subVistas = MsgPtr(vista, Sel("subviews"));
        long n = subVistas == IntPtr.Zero ? 0 : MsgPtr(subVistas, Sel("count"));
        for (long i = 0; i < n && i < 64; i++)
            RecorrerVista(MsgPtrLong(subVistas, Sel("objectAtIndex:"), i), cg, ref capas, nivel + 1);
    }

    private static void RecorrerCapa(IntPtr capa, IntPtr cg, ref int capas, int nivel)
    {
        if (capa == IntPtr.Zero || nivel > 8) return;
        var metal = objc_getClass("CAMetalLayer");
        // isKindOfClass: returns a BOOL, which is read as a byte, and any non-zero value counts as
        // true.
        if (metal != IntPtr.Zero && MsgBytePtr(capa, Sel("isKindOfClass:"), metal) != 0)
        {
            if (cg != IntPtr.Zero) MsgVoidPtr(capa, Sel("setColorspace:"), cg);
            // The layer is counted even when cg is nil, so UltimasCapas reports the layers found,
            // not the ones changed.
            capas++;
        }
        var subCapas = MsgPtr(capa, Sel("sublayers"));
        long n = subCapas == IntPtr.Zero ? 0 : MsgPtr(subCapas, Sel("count"));
        for (long i = 0; i < n && i < 64; i++)
            RecorrerCapa(MsgPtrLong(subCapas, Sel("objectAtIndex:"), i), cg, ref capas, nivel + 1);
    }

    private static IntPtr Sel(string s) => sel_registerName(s);
}
