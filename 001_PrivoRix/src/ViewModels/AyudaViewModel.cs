using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using Avalonia.Media;
using PrivoRix.Views;

namespace PrivoRix.ViewModels;

// ─────────────────────────────────────────────────────────────────────────
//  AYUDA — tutorial paso a paso
//
//  Los pasos hechos se guardan en Prefs. Para que "lo completado" sea un
//  valor confiable y no el indeterminado de un CheckBox, Hecho es un bool con
//  notificación propia.
// ─────────────────────────────────────────────────────────────────────────

/// <summary>Un paso accionable de un tutorial. Se tilda al hacerlo y queda hecho.</summary>
public partial class PasoTutorial : ObservableObject
{
    private readonly string _clave;
    private readonly Action _alCambiar;
    private readonly bool _cargando;

    /// <summary>
    /// Mientras se carga el valor inicial no se re-escribe la clave.
    /// <paramref name="alCambiar"/> refresca el padre (recalcula el progreso) cuando
    /// el paso cambia.
    /// </summary>
    public PasoTutorial(string clave, int numero, string pantalla, string zona, string texto, Action alCambiar)
    {
        _clave = clave;
        Numero = numero;
        Pantalla = pantalla;
        Zona = zona;
        Texto = texto;
        // Takes the parent's Recalcular so that ticking a step immediately refreshes that
        // tutorial's counter and completion badge.
        _alCambiar = alCambiar;
        // Raised around the initial assignment so OnHechoChanged neither rewrites the stored key
        // nor calls back into a parent that is still being built.
        _cargando = true;
        // Only the exact text "1" counts as done; a missing key, or any other stored value, loads
        // as not done.
        Hecho = Prefs.GetTexto(clave, "") == "1";
        _cargando = false;
    }

    public string Texto { get; }

    /// <summary>Clave de la pantalla donde está el elemento (Navegacion.*).</summary>
    public string Pantalla { get; }

    /// <summary>Clave de la zona dentro de esa pantalla (Ayuda.ZONAS).</summary>
    public string Zona { get; }

    /// <summary>Número visible del paso (1, 2, 3…) según su posición en el tutorial.</summary>
    public int Numero { get; }

    /// <summary>bool con notificación explícita: un CheckBox enlazado a string
    /// mantiene el estado indeterminado y el progreso no sabría lo hecho.</summary>
    [ObservableProperty]
    private bool _hecho;

    partial void OnHechoChanged(bool value)
    {
        // The generated setter only calls this when the value really changes, so loading a false
        // value never reaches here at all.
        if (_cargando) return;
        // Unticking deletes the key rather than storing "0", so a step that is not done leaves
        // nothing behind in Prefs.
        if (value) Prefs.SetTexto(_clave, "1");
        else Prefs.Borrar(_clave);
        _alCambiar(); // refresca el tutorial padre
    }
}

/// <summary>Un tutorial: título, una línea, ícono, pantalla a la que lleva y sus pasos.</summary>
public partial class Tutorial : ObservableObject
{
    public string Titulo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string IconoKey { get; init; } = "";

    /// <summary>Clave de pantalla (Navegacion.*) a la que lleva "Ir a esta pantalla".</summary>
    public string Destino { get; init; } = "";

    /// <summary>
    /// Looked up on every read with no caching; if the key is not found or the resource is not a
    /// StreamGeometry, the icon is null.
    /// </summary>
    public StreamGeometry? Icono
        => Avalonia.Application.Current?.TryGetResource(IconoKey, null, out var g) == true
            ? g as StreamGeometry : null;

    public ObservableCollection<PasoTutorial> Pasos { get; } = new();

    [ObservableProperty] private string _progreso = "";
    [ObservableProperty] private bool _completo;

    /// <summary>Recalcula el contador y la insignia de completado.</summary>
    public void Recalcular()
    {
        var hechos = Pasos.Count(p => p.Hecho);
        // Plain counter text, e.g. "2 de 4".
        Progreso = $"{hechos} de {Pasos.Count}";
        // A tutorial with no steps is never complete, even though 0 of 0 steps are done.
        Completo = Pasos.Count > 0 && hechos == Pasos.Count;
    }
}

public partial class AyudaViewModel : ViewModelBase
{
    /// <summary>En el teléfono un tutorial no debe mandar a usar el teclado de
    /// un PC: mismas pantallas y misma secuencia, textos como en una mano.</summary>
    private static string T(string escritorio, string telefono)
        => Plataforma.EsTelefono ? telefono : escritorio;

    private readonly Action<string> _navegar;

    public ObservableCollection<Tutorial> Tutoriales { get; } = new();

    [ObservableProperty] private Tutorial? _seleccionado;

    /// <summary>Paso que se está mostrando del tutorial seleccionado.</summary>
    [ObservableProperty] private PasoTutorial? _pasoActivo;

    /// <summary>Pantalla del paso activo.</summary>
    public string PantallaActiva => PasoActivo?.Pantalla ?? "";

    /// <summary>Zona destacada dentro de la pantalla (Ayuda.ZONAS).</summary>
    public string ZonaActiva => PasoActivo?.Zona ?? "";

    public AyudaViewModel(Action<string> navegar)
    {
        _navegar = navegar;

        // Cada paso va en dos tonos: escritorio (teclas y mouse) y teléfono
        // (los dedos y la barra inferior). Mismas pantallas, misma secuencia.
        Agregar("Primeros pasos", "IconInicio", "Caja",
            "Lo mínimo para dejar Gescom funcionando el primer día.",
            ("login", "clave", "Entra con tu usuario y define tu clave propia (mínimo 6 caracteres)."),
            ("app", "menu", T("Recorre el menú de la izquierda: Inicio muestra las cifras del día.",
                              "Muévete con la barra de abajo o con «Secciones» (arriba): Inicio muestra las cifras del día.")),
            ("caja", "apertura", "Abre la caja en la sección Caja, con el efectivo con que partes (fondo)."),
            ("config", "empresa", "En Configuración pon el nombre, RUT e IVA de tu negocio: salen en el voucher."));

        Agregar("Hacer una venta", "IconVentas", "Nueva Venta", T("El flujo de todos los días, con teclado, lector o pantalla táctil.", "El flujo de todos los días: tocando la pantalla o leyendo el código con la cámara."),
            ("ventas", "buscador", T("Escanea el código o escribe nombre o código y presiona Enter.", "Toca «Escanear» para leer el código con la cámara, o escribe el nombre o el código.")),
            ("ventas", "miniaturas", T("Si atiendes con pantalla táctil, usa la vista de miniaturas y toca los productos.", "En «Miniaturas» los productos se ven con su foto: toca uno para agregarlo.")),
            ("ventas", "carro", T("Corrige la cantidad haciendo clic en la columna Cant. del carro.", "Toca una línea de la venta para corregir su cantidad, precio o descuento.")),
            ("ventas", "cobro", "Elige el documento (boleta, nota de venta) y el medio de pago."),
            ("ventas", "finalizar", T("Presiona F12 o «Finalizar venta»: el voucher queda listo para imprimir.", "Toca «Guardar» (o «Cobrar» en Miniaturas): el comprobante queda listo para imprimir o compartir.")));

        Agregar("Fiar y cobrar deudas", "IconConsulta", "Consulta Venta", "Vender a crédito sin perderle el rastro a ningún peso.",
            ("ventas", "cliente", T("Para fiar, primero elige el cliente en Ventas (o créalo con «Agregar cliente»).", "Para fiar, primero elige el cliente en Nueva Venta con «Buscar cliente» (o créalo ahí mismo).")),
            ("ventas", "cobro", "Elige DEBE como medio de pago y finaliza: la deuda queda a nombre del cliente."),
            ("consulta", "abono", T("Para cobrar, ve a Consulta de ventas, selecciona la venta y registra un abono.", "Para cobrar, ve a Consulta de ventas, toca la venta y registra un abono.")),
            ("consulta", "tabla", "Cuando el abono salda la deuda, la venta pasa sola a PAGADO."));

        Agregar("La caja del día", "IconCaja", "Caja", "Abrir, mover efectivo y cerrar con arqueo: la caja siempre cuadrada.",
            ("caja", "apertura", "Abre tu turno de caja al empezar: cada usuario abre y cierra el suyo, y sin turno propio no se puede vender."),
            ("caja", "movimientos", "Registra ingresos y egresos de efectivo (compras chicas, retiros de vuelto)."),
            ("caja", "cierre", "Al cerrar, cuenta el efectivo físico y digítalo: la app calcula la diferencia."),
            ("caja", "historial", "Revisa cierres anteriores en la pestaña Historial; puedes reimprimirlos."));

        Agregar("Inventario al día", "IconInventario", "Inventario", "Saber qué hay, qué falta y por qué cambió.",
            ("inventario", "buscador", "Busca cualquier producto y revisa su stock y su estado (OK, bajo mínimo)."),
            ("inventario", "buscador", T("Activa «Solo bajo mínimo» para ver de un vistazo qué reponer.", "Activa «Solo con alerta de stock» para ver de un vistazo qué reponer.")),
            ("inventario", "ajuste", T("¿El conteo físico no calza? Selecciona el producto y ajusta el stock con su motivo.", "¿El conteo físico no calza? Toca el producto y ajusta el stock con su motivo.")),
            ("inventario", "kardex", "Cada entrada y salida queda en el kardex (según el permiso de tu usuario)."));

        Agregar("Registrar compras", "IconCompras", "Compras", "Ingresar mercadería para que el stock y los costos se mantengan solos.",
            ("compras", "proveedor", "Ingresa el RUT del proveedor: si ya existe, sus datos se completan solos."),
            ("compras", "lineas", "Agrega los productos por código, o líneas libres para flete y otros gastos."),
            ("compras", "guardar", "Guarda: el stock sube y el costo promedio se recalcula automáticamente."),
            ("compras", "historial", "¿Quedó a medias? Ábrela desde el Historial y sigue agregándole líneas."));

        Agregar("Productos y fotos", "IconProductos", "Productos", "Un catálogo ordenado y con fotos vende más rápido.",
            ("productos", "ficha", "Crea el producto con su código (puedes escanearlo), nombre y precios."),
            ("productos", "categorias", "Ordena el catálogo con categorías y subcategorías (pestañas superiores)."),
            ("productos", "imagen", T("Súbele una foto: aparecerá en las miniaturas de la pantalla de venta.", "Súbele una foto (puedes tomarla con la cámara): aparecerá en las miniaturas de la pantalla de venta.")),
            ("productos", "ficha", "¿Vendes productos pesables? Asígnales su PLU de balanza."));

        Agregar("Cuidar tus datos", "IconParametros", "Parámetros", "Tu negocio vive en esta base de datos: trátala como caja fuerte.",
            ("config", "datos", T("Gescom respalda solo, todos los días (carpeta respaldos, se guardan 14).", "En Parámetros → Datos, «Respaldar datos» guarda una copia completa de la base.")),
            ("config", "datos", T("Antes de un cambio grande, saca una copia con Configuración → Respaldar datos.", "Antes de un cambio grande, saca una copia: se puede compartir o guardar en Archivos.")),
            ("config", "datos", T("Para cambiar de computador: instala Gescom allá y usa Restaurar datos.", "Para cambiar de teléfono: instala Gescom en el nuevo y usa «Restaurar datos» con esa copia.")),
            ("config", "datos", T("De vez en cuando guarda una copia fuera del equipo (pendrive o nube).", "De vez en cuando guarda una copia fuera del teléfono (correo, iCloud o un computador)."))
            );

        // Los atajos solo tienen sentido con teclado.
        if (!Plataforma.EsTelefono)
        Agregar("Trucos de teclado", "IconLista", "Nueva Venta", "Vender sin tocar el mouse: así atiende un cajero rápido.",
            ("ventas", "buscador", "F4 vuelve al buscador de productos desde donde estés."),
            ("ventas", "buscador", "Enter en el buscador agrega el producto: ideal con lector de código."),
            ("ventas", "finalizar", "F8 vacía el carro; F12 finaliza la venta."),
            ("ventas", "carro", "Doble clic en una celda editable la corrige (carro, movimientos de caja)."),
            ("ventas", "cobro", "Arrastra el borde de los paneles laterales: el ancho queda guardado."));

        // Recalcular only runs when a step changes after loading, so every counter is computed
        // once here, or it would keep showing an empty string.
        foreach (var t in Tutoriales) t.Recalcular();
        // With no tutorials this sets null, and OnSeleccionadoChanged then leaves no active step.
        Seleccionado = Tutoriales.FirstOrDefault();
    }

    private void Agregar(string titulo, string icono, string destino, string descripcion,
        params (string Pantalla, string Zona, string Texto)[] pasos)
    {
        var t = new Tutorial { Titulo = titulo, IconoKey = icono, Destino = destino, Descripcion = descripcion };
        // Read before the Add below, so the first tutorial gets 0, the second gets 1, and so on.
        int baseIdx = Tutoriales.Count;
        for (int i = 0; i < pasos.Length; i++)
        {
            var (pantalla, zona, texto) = pasos[i];
            // The key depends on the tutorial's position and the step's index, e.g. the third step
            // of the second tutorial is "ayuda_1_2". Reordering or inserting tutorials or steps
            // makes saved progress attach to a different step.
            t.Pasos.Add(new PasoTutorial($"ayuda_{baseIdx}_{i}", i + 1, pantalla, zona, texto, t.Recalcular));
        }
        Tutoriales.Add(t);
    }

    [RelayCommand]
    private void Ir()
    {
        // Navigates to the tutorial's screen key, not the active step's screen; with nothing
        // selected the command does nothing.
        if (Seleccionado is not null) _navegar(Seleccionado.Destino);
    }

    partial void OnSeleccionadoChanged(Tutorial? value)
        => PasoActivo = value?.Pasos.FirstOrDefault();

    partial void OnPasoActivoChanged(PasoTutorial? value)
    {
        // PantallaActiva and ZonaActiva are derived from PasoActivo and raise no notifications of
        // their own, so they are announced here whenever the step changes.
        OnPropertyChanged(nameof(PantallaActiva));
        OnPropertyChanged(nameof(ZonaActiva));
    }
}
