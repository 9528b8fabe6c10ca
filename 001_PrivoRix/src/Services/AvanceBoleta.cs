using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.Services;

// Tira de avance de la emisión de la boleta electrónica en el SII.
//
// Muestra paso a paso qué va haciendo GesCom al emitir la boleta de una venta:
//   1. Preparando e-Boleta
//   2. Llenando la boleta
//   3. Enviando al SII
//   4. Imprimiendo
//   5. Listo
//
// Reglas:
//  - Generación por id: si en el entretanto se inicia otra venta, el resultado viejo no
//    pisa al nuevo.
//  - Un resultado bien o de aviso se cierra solo a los pocos segundos salvo que se pida
//    fijarlo; uno con error queda hasta que el cajero lo cierra.
//  - El resultado ofrece acciones in-situ: ingresar a e-Boleta cuando falta la sesión y
//    reintentar la cola cuando quedan boletas pendientes.
public partial class AvanceBoleta : ObservableObject
{
    public static readonly string[] NombresPasos =
        { "Preparando e-Boleta", "Llenando la boleta", "Enviando al SII", "Imprimiendo", "Listo" };

    /// <summary>
    /// Single shared instance; the constructor is private, so every caller drives the same strip.
    /// </summary>
    public static AvanceBoleta Instancia { get; } = new();

    public ObservableCollection<PasoAvance> Pasos { get; } = new();

    [ObservableProperty] private bool _visible;
    [ObservableProperty] private string _titulo = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayMensaje))]
    private string _mensaje = "";
    // Resultado: 0 = en curso · 1 = listo (bien) · 2 = aviso · 3 = error (hay algo que hacer).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EnCurso))]
    [NotifyPropertyChangedFor(nameof(EsError))]
    [NotifyPropertyChangedFor(nameof(EsAviso))]
    [NotifyPropertyChangedFor(nameof(EsBien))]
    [NotifyPropertyChangedFor(nameof(PuedeCompartir))]
    [NotifyPropertyChangedFor(nameof(HayAcciones))]
    private int _resultado;
    // Avance general (0-100): relleno del borde de la tira, suave entre pasos.
    [ObservableProperty] private double _porcentaje;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayAvisoCompartir))]
    private string _avisoCompartir = "";
    [ObservableProperty] private bool _avisoCompartirEsError;
    // Acciones in-situ del resultado: el cajero ingresa o reintenta sin salir de la app.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayAcciones))]
    private bool _puedeIngresar;
    [ObservableProperty] private string _textoIngresar = "Ingresar a e-Boleta";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayAcciones))]
    private bool _puedeReintentar;
    [ObservableProperty] private bool _resolviendo;

    public bool HayMensaje => Mensaje.Length > 0;
    public long VentaId => _ventaId;
    public bool PuedeCompartir => EsBien && _ventaId > 0;
    public bool HayAvisoCompartir => AvisoCompartir.Length > 0;

    // Hay alguna acción que ofrecer (ingresar o reintentar) una vez terminada la emisión.
    public bool HayAcciones => (PuedeIngresar || PuedeReintentar) && !EnCurso;

    // Mientras el cajero lee o arrastra la tira, el cierre automático se detiene.
    public void Fijar() => _ocultar?.Stop();

    public bool EnCurso => Resultado == 0;
    public bool EsError => Resultado == 3;
    public bool EsAviso => Resultado == 2;
    public bool EsBien => Resultado == 1;

    private long _ventaId;
    private int _paso;
    private DispatcherTimer? _ocultar;

    private AvanceBoleta()
    {
        // One entry per step name, so Pasos[i] is always step i + 1, which Ir relies on.
        foreach (var n in NombresPasos)
            Pasos.Add(new PasoAvance { Texto = n });
    }

    // Empieza (o recicla) la tira para una venta: todo vuelve a "en curso".
    public void Iniciar(long ventaId)
    {
        // Without this stop, the previous sale's countdown could hide the new run.
        _ocultar?.Stop();
        _ventaId = ventaId;
        Titulo = $"Boleta SII · Venta N° {ventaId}";
        TextoIngresar = "Ingresar a e-Boleta";
        Mensaje = "";
        AvisoCompartir = "";
        PuedeIngresar = false;
        PuedeReintentar = false;
        Resultado = 0;
        // Reset before Ir(1), or the backward check would reject step 1 after a finished sale.
        _paso = 0;
        Ir(1);
        Visible = true;
    }

    // El paso que corre ahora (1-5). Los anteriores quedan hechos; de los siguientes,
    // ninguno marcado.
    public void Ir(int paso, long? ventaId = null)
    {
        // A call for a sale other than the current one is dropped; with no id, the check is
        // skipped.
        if (ventaId != null && ventaId != _ventaId) return;
        paso = Math.Clamp(paso, 1, NombresPasos.Length);
        // Late or out-of-order calls never move the strip backwards. Repeating the same step is
        // allowed.
        if (paso < _paso) return;                 // hacia atrás: nunca.
        _paso = paso;
        // States: 2 = done, 1 = running, 0 = not reached; the last step counts as done. Example
        // with 5 steps: at step 3 the fill is (3 - 0.5) * 100 / 5 = 50; at step 5 it is 100.
        for (int i = 0; i < Pasos.Count; i++)
            Pasos[i].Estado = i + 1 < paso ? 2 : i + 1 == paso ? (paso == NombresPasos.Length ? 2 : 1) : 0;
        // Relleno del borde: avanza hasta la mitad del paso en curso.
        Porcentaje = paso == NombresPasos.Length ? 100 : (paso - 0.5) * 100.0 / NombresPasos.Length;
    }

    // Resultado final: el mensaje explica qué pasó. Un resultado bien se cierra solo a los
    // 12 s y uno de aviso a los 9 s, salvo que sea fijo; cuando hay que ingresar a
    // e-Boleta queda hasta que el cajero lo cierra.
    public void Terminar(long ventaId, int resultado, string mensaje, bool fijo = false, bool sinSesion = false)
    {
        // Only the sale currently shown may set the result, so an old sale never overwrites a
        // newer one.
        if (ventaId != _ventaId) return;
        Mensaje = mensaje;
        Resultado = resultado;
        // Sign-in is offered when the caller says so or when the message text contains these
        // phrases. It also keeps the strip open.
        PuedeIngresar = resultado == 3 && (sinSesion || mensaje.Contains("e-Boleta pid") || mensaje.Contains("Clave Tributaria"));
        PuedeReintentar = resultado == 3 && ColaBoletas.Cantidad > 0;
        // "Listo" solo sin error; la falla deja en qué paso se frenó.
        if (resultado != 3) Ir(NombresPasos.Length);
        _ocultar?.Stop();
        if (fijo || PuedeIngresar) return;
        _ocultar = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(resultado == 1 ? 12 : 9)
        };
        // Stopping inside Tick makes the timer fire only once.
        _ocultar.Tick += (_, _) => { _ocultar?.Stop(); Visible = false; };
        _ocultar.Start();
    }

    // El aviso de "vuelve a iniciar sesión" reutiliza la misma tira, sin pasos y con botón de
    // ingreso.
    public void AvisarSesion(string mensaje)
    {
        _ocultar?.Stop();
        // With id 0, sharing is disabled and any Ir or Terminar call for a real sale is ignored.
        _ventaId = 0;
        Titulo = "Volver a iniciar sesión en e-Boleta";
        TextoIngresar = "Volver a iniciar sesión";
        AvisoCompartir = "";
        Mensaje = mensaje;
        Resultado = 3;
        for (int i = 0; i < Pasos.Count; i++) Pasos[i].Estado = 0;
        Porcentaje = 0;
        PuedeIngresar = true;
        PuedeReintentar = ColaBoletas.Cantidad > 0;
        Visible = true;
    }

    [RelayCommand]
    private async Task IngresarEboleta()
    {
        // Shared guard with ReintentarAhora, so double clicks or both buttons never run two
        // retries at once.
        if (Resolviendo) return;
        Resolviendo = true;
        try
        {
            var e = await SiiBridge.PrepararBoletaAsync();
            if (e.Estado == "lista")
            {
                // The session is marked before retrying, so the queue runs with the new login.
                ColaBoletas.MarcarSesionLograda();
                int n = await ColaBoletas.ReintentarAhoraAsync();
                Mensaje = n > 0 ? $"e-Boleta lista: se emitieron {n} boleta(s) que estaban en cola." : "e-Boleta lista para emitir.";
                Resultado = 1; PuedeIngresar = false; PuedeReintentar = ColaBoletas.Cantidad > 0;
                _ocultar?.Stop();
                _ocultar = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                _ocultar.Tick += (_, _) => { _ocultar?.Stop(); Visible = false; };
                _ocultar.Start();
            }
            else
                Mensaje = e.Estado == "login"
                    ? "Escribe tu Clave Tributaria en la ventana de e-Boleta que se abrió. Apenas entres, lo que está en cola sale solo."
                    : e.Mensaje.Length > 0 ? e.Mensaje : "e-Boleta todavía está cargando: vuelve a intentar en un momento.";
        }
        catch (Exception ex)
        {
            Mensaje = "No se pudo abrir e-Boleta: " + ex.Message;
        }
        finally { Resolviendo = false; }
    }

    [RelayCommand]
    private async Task ReintentarAhora()
    {
        if (Resolviendo) return;
        Resolviendo = true;
        try
        {
            // The count before the retry separates "queue emptied meanwhile" from "queue was
            // already empty".
            int antes = ColaBoletas.Cantidad;
            int ok = await ColaBoletas.ReintentarAhoraAsync();
            int quedan = ColaBoletas.Cantidad;
            Mensaje = ok > 0
                ? $"Se emitieron {ok} boleta(s)." + (quedan > 0 ? $" Quedan {quedan} en cola." : "")
                : quedan > 0 ? $"Todavía no salen ({quedan} en cola): " + ColaBoletas.Lista().FirstOrDefault()?.Motivo
                : (antes > 0 ? "No quedan boletas en cola." : "No hay boletas en cola.");
            PuedeReintentar = quedan > 0;
            // The result becomes good only once the queue is fully drained; otherwise it stays as
            // it was.
            if (quedan == 0) { Resultado = 1; PuedeIngresar = false; }
        }
        catch (Exception ex) { Mensaje = "No se pudo reintentar: " + ex.Message; }
        finally { Resolviendo = false; }
    }

    [RelayCommand]
    private void Cerrar()
    {
        _ocultar?.Stop();
        Visible = false;
        // Si la emisión en segundo plano dejó otro resultado detrás mientras el cajero leía
        // éste, se le muestra ahora en vez de perderlo.
        if (ColaBoletas.TomarAvisoPendiente() is { } pend)
        {
            Iniciar(pend.Item1);
            // A pending error is pinned so it waits for the cashier; other results auto-close.
            Terminar(pend.Item1, pend.Item2, pend.Item3, fijo: pend.Item2 == 3);
        }
    }
}
