using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrivoRix.Services;

/// <summary>
/// Impide que el equipo se suspenda mientras Gescom este trabajando.
///
/// Cada tarea en curso reclama el descanso con un <c>motivo</c> cualquiera.
/// El descanso se suelta cuando el ultimo motivo se libera, nunca antes.
///
/// - macOS : cede el control a <c>caffeinate -i -w &lt;pid&gt;</c>, que acompana
///           a Gescom y se libera solo si este cierra de golpe.
/// - Windows: usa SetThreadExecutionState desde un hilo propio, solo mientras
///           haya algun motivo (ese estado se borra con el proceso que lo fija,
///           asi que el hilo no puede morir antes de tiempo).
/// </summary>
public static class MantenerDespierto
{
    private static readonly HashSet<string> _motivos = new();
    private static readonly object _cerrojo = new();
    private static Process? _cafeina;
    private static Thread? _hilo;
    private static ManualResetEventSlim? _soltar;
    private const uint EsContinuo = 0x80000000;
    private const uint EsSistema = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint estado);

    /// <summary>Hay al menos un motivo por el que el equipo debe permanecer
    /// despierto. Sirve para saber si ya se pidio.</summary>
    public static bool Activo
    {
        get { lock (_cerrojo) return _motivos.Count > 0; }
    }

    /// <summary>Pide que el equipo se mantenga despierto por <paramref name="motivo"/>.
    /// Mientras haya un motivo activo el equipo no se suspende.</summary>
    public static void Pedir(string motivo)
    {
        lock (_cerrojo)
        {
            // Un motivo ya pedido no vuelve a encender ni a empalmar nada, y el
            // descanso no se suelta hasta el ultimo.
            if (!_motivos.Add(motivo) || _motivos.Count > 1) return;
            // A failure to start is only logged; the reason stays registered, so Activo can report
            // true with nothing holding the computer awake.
            try { Encender(); }
            catch (Exception ex) { Bitacora.Escribir("Mantener despierto", ex); }
        }
    }

    /// <summary>Suelta el descanso de <paramref name="motivo"/>. El equipo solo
    /// vuelve a su paso normal cuando ya no queda ninguno.</summary>
    public static void Soltar(string motivo)
    {
        lock (_cerrojo)
        {
            // An unknown reason returns without effect; release happens only when the set becomes
            // empty.
            if (!_motivos.Remove(motivo) || _motivos.Count > 0) return;
            try { Apagar(); } catch (Exception ex) { Bitacora.Escribir("Mantener despierto", ex); }
        }
    }

    private static void Encender()
    {
        if (OperatingSystem.IsMacOS())
        {
            // With -w the helper exits by itself when this process ends, so a crash never leaves
            // the computer held awake.
            _cafeina = Process.Start(new ProcessStartInfo("/usr/bin/caffeinate", $"-i -w {Environment.ProcessId}")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            // The thread captures its own event, so Apagar can null the field without the thread
            // losing the event it waits on.
            var soltarSeguro = _soltar = new ManualResetEventSlim(false);
            _hilo = new Thread(() =>
            {
                // The state belongs to this thread, so it must stay alive, blocked on the event,
                // for as long as any reason is held.
                SetThreadExecutionState(EsContinuo | EsSistema);
                soltarSeguro.Wait();
                // Clearing only the system flag while keeping ES_CONTINUOUS lets the computer
                // sleep again; the thread then ends, and any state it set is dropped with it.
                SetThreadExecutionState(EsContinuo);
            })
            { IsBackground = true, Name = "Gescom: mantener despierto" };
            _hilo.Start();
        }
    }

    private static void Apagar()
    {
        var caffeinate = _cafeina;
        if (caffeinate is not null)
        {
            // The helper may already have exited or be unreachable; a failed Kill is ignored so
            // the handle is still disposed and the field cleared.
            try { if (!caffeinate.HasExited) caffeinate.Kill(); } catch { }
            caffeinate.Dispose();
            _cafeina = null;
        }

        var soltar = _soltar;
        if (soltar is not null)
        {
            soltar.Set();
            _soltar = null;
            _hilo = null;
        }
    }
}
