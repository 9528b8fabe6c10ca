using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Boletas que quedaron sin emitir por rechazo del SII o por corte de red. Una tarea las revisa cada
/// 90 s y reintenta las que ya están a su hora; pasados 3 días salen de la cola con un aviso.
/// </summary>
public static class ColaBoletas
{
    public const string Pref = "eboleta_cola";
    static readonly TimeSpan Revisar = TimeSpan.FromSeconds(90);
    static readonly TimeSpan Vencer = TimeSpan.FromDays(3);   // tras esto se desiste y se avisa
    /// <summary>
    /// Set to 1 with Interlocked.Exchange so that only the first call to Iniciar starts the loop.
    /// In test mode the flag is never set, so the loop never starts.
    /// </summary>
    static int _corriendo;

    public sealed record Pendiente(long VentaId, DateTime Desde, int Intentos, DateTime Proximo,
                                   string Motivo, bool SinSesion = false);

    static readonly SemaphoreSlim _vuelta = new(1, 1);
    static readonly object _bloqueo = new();

    public static List<Pendiente> Lista()
    {
        try
        {
            var j = Prefs.GetTexto(Pref);
            // If the text is empty or the JSON is unreadable, this returns an empty list. The next
            // Guardar then overwrites what was stored.
            return j.Length == 0 ? new() : JsonSerializer.Deserialize<List<Pendiente>>(j) ?? new();
        }
        catch { return new(); }
    }

    static void Guardar(List<Pendiente> l)
    {
        try { Prefs.SetTexto(Pref, JsonSerializer.Serialize(l)); }
        catch (Exception ex) { Bitacora.Escribir(nameof(ColaBoletas) + "." + nameof(Guardar), ex); }
    }

    public static void Agregar(long ventaId, string motivo)
    {
        // En modo de pruebas no se ponen en cola: al arrancar la app en casa se emitían solas como
        // «pendiente del turno anterior», ensuciando el SII con válidas.
        if (BoletaSii.ModoPruebas) return;
        lock (_bloqueo)
        {
            var lista = Lista();
            // A duplicate is ignored and the original Desde is kept, so queuing the same sale
            // again does not restart its 3-day clock.
            if (lista.Any(p => p.VentaId == ventaId)) return;
            lista.Add(new Pendiente(ventaId, DateTime.UtcNow, 0, DateTime.UtcNow + TimeSpan.FromMinutes(1), motivo));
            Guardar(lista);
        }
        Bitacora.Escribir($"Boleta de la venta {ventaId} en cola para reintentar: {motivo}");
    }

    public static void Quitar(long ventaId)
    {
        lock (_bloqueo)
        {
            var lista = Lista();
            if (lista.RemoveAll(p => p.VentaId == ventaId) > 0) Guardar(lista);
        }
    }

    public static int Cantidad => Lista().Count;

    /// <summary>Espera que crece por intento (1, 2, 4, 8 minutos, tope 15): a las horas de corte el SII
    /// no da respuesta y martillarlo cada minuto solo estorba.</summary>
    public static TimeSpan Espera(int intentos) =>
        TimeSpan.FromMinutes(Math.Min(15, Math.Pow(2, Math.Max(0, intentos))));

    public static void Iniciar()
    {
        if (BoletaSii.ModoPruebas || Interlocked.Exchange(ref _corriendo, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // No revisa de inmediato: el programa acaba de conciliar y el turno del operador todavía no
            // termina de arrancar; mandar una emisión en ese instante chocaba.
            await Task.Delay(TimeSpan.FromSeconds(20));
            var primera = true;
            while (true)
            {
                // If UnaVueltaAsync throws, the session check is skipped and primera stays true.
                // The next pass then checks as if the program had just opened.
                try { await UnaVueltaAsync(); await RevisarSesionAsync(primera); primera = false; }
                catch (Exception ex) { Bitacora.Escribir(nameof(ColaBoletas), ex); }
                await Task.Delay(Revisar);
            }
        });
    }

    /// <summary>Revisa una vez. En automático emite solo las que ya están a su hora; el botón
    /// «Reintentar ahora» emite todas sin esperar a su turno (<paramref name="todas"/>).</summary>
    public static async Task<int> UnaVueltaAsync(DateTime? ahoraUtc = null, bool todas = false)
    {
        if (!BoletaSii.Activa) return 0;
        // Si otra vuelta ya está emitiendo (el botón «Reintentar ahora» mientras corre el temporizador),
        // no se mete al medio: dos emisiones a la vez es justo lo que el SII no tolera.
        if (!await _vuelta.WaitAsync(0)) return 0;
        int emitidas = 0;
        try
        {
            var ahora = ahoraUtc ?? DateTime.UtcNow;
            var lista = Lista();
            // Si hay boletas esperando por sesión cerrada y la sesión ya está lista otra vez, se
            // reintentan todas sin esperar a su turno.
            if (!todas && ahoraUtc == null && lista.Any(p => p.SinSesion && p.Proximo > ahora)
                && (await SiiBridge.CuidadoBoletaAsync())?.Estado == "lista")
                todas = true;
            // La más antigua primero: las venían atrapando las nuevas, y a las boletas las atienden en orden.
            foreach (var p in lista.OrderBy(x => x.Desde))
            {
                // The expiry check runs before the todas check, so even «Reintentar ahora» drops
                // sales older than 3 days instead of retrying them.
                if (ahora - p.Desde > Vencer)
                {
                    Quitar(p.VentaId);
                    // The entry is removed before the notice, so a notice that fails cannot leave
                    // the sale in the queue.
                    Avisar(p.VentaId, 3, $"La boleta de la venta N° {p.VentaId} no se pudo emitir en 3 días y salió de la cola. Emítela desde Consulta de Ventas.");
                    continue;
                }
                if (p.Proximo > ahora && !todas) continue;
                var r = await BoletaSii.EmitirDeVentaAsync(p.VentaId, default, true);
                if (r.Ok)
                {
                    Quitar(p.VentaId);
                    emitidas++;
                    var imp = await BoletaTermica.ImprimirAsync(p.VentaId);
                    // Result 3 is used when printing fails, so the panel marks the notice even
                    // though the receipt was issued.
                    Avisar(p.VentaId, imp == null ? 1 : 3,
                        $"Boleta N° {r.Folio} de la venta N° {p.VentaId} emitida (estaba en cola)" +
                        (imp == null ? " e impresa." : ", pero no se imprimió: " + imp));
                }
                else if (r.Incierta || r.PorTarjeta || !r.Reintentable)
                {
                    // Reintentar no sirve: o el SII no confirmó si la emitió, o va por tarjeta, o el
                    // rechazo no es de los que se resuelven solos.
                    Quitar(p.VentaId);
                    if (!r.PorTarjeta)
                        Avisar(p.VentaId, 3, r.Incierta
                            ? $"Boleta de la venta N° {p.VentaId}: el SII no confirmó si la emitió. Revísala en e-Boleta antes de repetirla."
                            : $"Boleta de la venta N° {p.VentaId}: {r.Mensaje}");
                }
                else
                {
                    lock (_bloqueo)
                    {
                        // The list is read again under the lock because Agregar or Quitar may have
                        // changed it during the await. If i is negative, the sale has already left
                        // the queue and nothing is saved.
                        var l = Lista();
                        var i = l.FindIndex(x => x.VentaId == p.VentaId);
                        if (i >= 0)
                        {
                            // The wait is computed from the new count, so the first failure waits
                            // 2 minutes, then 4, 8, and 15 after that. A new entry waits 1 minute.
                            l[i] = l[i] with { Intentos = l[i].Intentos + 1,
                                               Proximo = ahora + Espera(l[i].Intentos + 1), Motivo = r.Mensaje,
                                               SinSesion = r.SinSesion };
                            Guardar(l);
                        }
                    }
                    // Si la red no contesta o la sesión cerró, reintentar todas las que quedan a seguido
                    // no sirve de nada: el SII está caído para todas. Se corta la vuelta y se retoma en
                    // 90 s.
                    if (r.Conexion || r.SinSesion) break;
                }
            }
        }
        finally { _vuelta.Release(); }
        return emitidas;
    }

    // Aviso al panel: el Terminar de la ventana de avance puede llegar en mitad de la siguiente
    // emisión y borrarle el texto sin que se haya leído.
    static void Avisar(long ventaId, int resultado, string mensaje)
    {
        Bitacora.Escribir(mensaje);
        Dispatcher.UIThread.Post(() =>
        {
            var v = AvanceBoleta.Instancia;
            if (v.Visible && v.EnCurso)
            {
                // Only one notice is held. A second one arriving while an emission is in progress
                // replaces the first.
                _avisoPendiente = (ventaId, resultado, mensaje);
                return;
            }
            v.Iniciar(ventaId);
            v.Terminar(ventaId, resultado, mensaje, resultado == 3);
        });
    }

    static (long, int, string)? _avisoPendiente;

    public static (long VentaId, int Resultado, string Mensaje)? TomarAvisoPendiente()
    { var a = _avisoPendiente; _avisoPendiente = null; return a; }

    /// <summary>Última vez que se avisó la falta de Clave; en los barridos no se repite antes de 30 minutos.</summary>
    static DateTime _ultimoAvisoClave = DateTime.MinValue;

    /// <summary>Emisión a mano: reintenta todas las de la cola sin esperar a su turno.</summary>
    public static Task<int> ReintentarAhoraAsync()
        => UnaVueltaAsync(todas: true);

    /// <summary>Marcador local de que ya se emitió alguna vez con éxito en e-Boleta.</summary>
    public const string PrefSesionLograda = "eboleta_sesion_lograda";
    public static bool YaIngresoAntes()
    {
        try
        {
            // The cached marker avoids the database query. Otherwise, any saved «Boleta …pdf»
            // document counts as proof of an earlier successful login and sets the marker.
            if (Prefs.GetTexto(PrefSesionLograda) == "1") return true;
            using var conexion = Db.Open();
            if (Db.Scalar<long>(conexion, "SELECT COUNT(*) FROM ventas_documentos WHERE nombre_archivo LIKE 'Boleta %.pdf'") == 0)
                return false;
            MarcarSesionLograda();
            return true;
        }
        catch { return false; }
    }

    public static void MarcarSesionLograda()
    {
        try { if (Prefs.GetTexto(PrefSesionLograda) != "1") Prefs.SetTexto(PrefSesionLograda, "1"); }
        catch { /* este marcador solo ahorra repetir la comprobación en vivo */ }
    }

    /// <summary>Indica si el detalle del SII dice que no hay Clave guardada o que la rechazó.</summary>
    public static bool NecesitaPersona(string detalle) =>
        detalle.Contains("no hay una guardada", StringComparison.OrdinalIgnoreCase)
        || detalle.Contains("rechazó la Clave", StringComparison.OrdinalIgnoreCase);

    /// <summary>Comprueba la sesión de e-Boleta: al abrir el programa y en cada barrido de la cola.
    /// Solo avisa —en la ventana de avance— cuando el SII pide la Clave, falta o fue rechazada, y
    /// ya se ingresó alguna vez (sin historia se está configurando, no se avisa).</summary>
    public static async Task RevisarSesionAsync(bool alAbrir = false)
    {
        if (!BoletaSii.Activa || BoletaSii.ModoPruebas) return;
        var c = alAbrir ? await SiiBridge.RevisarBoletaAsync() : await SiiBridge.CuidadoBoletaAsync();
        // A null result ends the check without a notice and without changing any marker.
        if (c == null) return;                  // niguna, sin datos o SII caído
        if (c.Estado == "lista") { MarcarSesionLograda(); return; }   // sesión viva
        // A notice is shown only when the SII asks for the Clave because it is missing or was
        // rejected, and there is a record of an earlier login.
        if (c.Estado != "pide-clave" || !NecesitaPersona(c.Detalle) || !YaIngresoAntes()) return;
        // Fuera del arranque, el aviso no se repite antes de 30 minutos.
        if (!alAbrir && DateTime.UtcNow - _ultimoAvisoClave < TimeSpan.FromMinutes(30)) return;
        _ultimoAvisoClave = DateTime.UtcNow;
        var a = c.Detalle.Contains("rechazó la Clave", StringComparison.OrdinalIgnoreCase)
            ? "El SII rechazó la Clave Tributaria guardada en este equipo (¿la cambiaste?). Pulsa «Volver a iniciar sesión» y escribe la nueva, o guárdala en Impuestos → Configuración SII para que no se vuelva a pedir."
            : "e-Boleta cerró la sesión y este equipo no tiene la Clave Tributaria guardada para volver a entrar solo. Pulsa «Volver a iniciar sesión» y escríbela una vez; guárdala en Impuestos → Configuración SII para que no se vuelva a pedir.";
        Dispatcher.UIThread.Post(() =>
        {
            var v = AvanceBoleta.Instancia;
            if (v.Visible && v.EnCurso) return;     // no tapar una emisión que corre
            v.AvisarSesion(a);
        });
    }

}
