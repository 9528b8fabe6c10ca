using System;
using System.Collections.Generic;

namespace PrivoRix.ViewModels;

/// <summary>
/// Detector genérico de "lo que acaba de cambiar": compara, registro a
/// registro, la firma que tenía en la vuelta anterior con la de ahora, y
/// deja un texto legible durante un rato.
///
/// El truco es que la PRIMERA vuelta no avisa de nada: la foto inicial se
/// aprende sin más. Así nadie ve banderas falsas al entrar.
///
/// Funciona así, por vuelta de sondeo:
///   <code>
///   _novedades.Mirar(clave, firma, que, ahora);   // por cada registro visible
///   _novedades.Cerrar();                          // al terminar la pasada
///   var (cambio, texto) = _novedades.Marca(clave, ahora); // al pintar
///   </code>
/// "Hay cambio" dura <see cref="DuraBrillo"/> (la marca dorada); "hay noticia" dura
/// <see cref="DuraEtiqueta"/> (el rato de leer qué pasó).
/// </summary>
public sealed class Novedades<TClave> where TClave : notnull
{
    // Por defecto ACUMULA: varios cambios siguen apareciendo durante su etiqueta
    // aunque haya un refresco entremedio. En modo SoloLoUltimo un cambio nuevo
    // SUSTITUYE a los anteriores, con lo que se muestra solo lo último que ha
    // entrado: cada refresco que sí trae cambio borra los cambios confirmados antes.
    public bool SoloLoUltimo { get; init; }

    // Cuánto se muestra la marca dorada ("nuevo") y cuánto la etiqueta
    // (cambió a X). Cada pantalla los ajusta a lo suyo.
    // Por defecto: etiqueta de 3 min y brillo apagado.
    public TimeSpan DuraEtiqueta { get; init; } = TimeSpan.FromMinutes(3);
    public TimeSpan DuraBrillo { get; init; } = TimeSpan.Zero;

    private readonly Dictionary<TClave, string> _antes = new();
    private readonly Dictionary<TClave, string> _nuevas = new();
    private readonly Dictionary<TClave, (DateTime Hasta, string Texto)> _pendientes = new();
    private readonly Dictionary<TClave, (DateTime Hasta, string Texto)> _cambios = new();
    private bool _primera = true;

    /// <summary>Lo anota para el apuntado de ESTA vuelta. Si en la anterior era
    /// distinto, queda pendiente su marca con la hora indicada.</summary>
    public void Mirar(TClave clave, string firma, Func<string, string> que, DateTime ahora)
    {
        _nuevas[clave] = firma;
        // On the first pass, and for a key with no earlier signature, only the signature is
        // learned. When the signature is unchanged nothing is flagged, and any pending mark for
        // that key stays as it was.
        if (_primera || !_antes.TryGetValue(clave, out var antes) || antes == firma) return;
        // The text comes from the previous signature, and "que" is called only when the signature
        // actually changed.
        _pendientes[clave] = (ahora, que(antes));
    }

    /// <summary>Al terminar la vuelta. En modo SoloLoUltimo, si hay algo pendiente,
    /// los cambios anteriores se caen y entra lo nuevo. Sin ese modo se confirma lo
    /// pendiente y los que llevaban más tiempo siguen apareciendo mientras su
    /// etiqueta no caduque. Después, las firmas de esta vuelta pasan a ser las de
    /// referencia.</summary>
    public void Cerrar()
    {
        // In SoloLoUltimo mode the old changes are cleared only when this pass brought something
        // new. A pass with no changes leaves the old labels on screen.
        if (SoloLoUltimo && _pendientes.Count > 0) _cambios.Clear();
        foreach (var (k, v) in _pendientes) _cambios[k] = v;
        _pendientes.Clear();
        // Keys that are not seen in a pass keep their old signature in _antes, and a signature is
        // never removed, so a record that comes back is compared with the last signature it had.
        foreach (var (k, v) in _nuevas) _antes[k] = v;
        _nuevas.Clear();
        _primera = false;
    }

    /// <summary>Al pintar cada registro: (cambio, texto). Si la etiqueta caducó, fuera.</summary>
    public (bool Cambio, string Texto) Marca(TClave clave, DateTime ahora)
    {
        if (!_cambios.TryGetValue(clave, out var c)) return (false, "");
        // Hasta holds the time of the change, not an expiry time. The age is measured from it, so
        // a label made at 10:00 with 3 min expires after 10:03.
        var edad = ahora - c.Hasta;
        // Caducidad: solo con acumulación caduca la etiqueta; en modo SoloLoUltimo
        // se queda hasta que la sustituya un cambio nuevo.
        if (!SoloLoUltimo && edad > DuraEtiqueta) { _cambios.Remove(clave); return (false, ""); }
        // The highlight uses the same age as the label. With the default DuraBrillo of zero,
        // Cambio is true only when ahora equals Hasta exactly.
        return (edad <= DuraBrillo, $"Cambió {c.Hasta:HH:mm} · {c.Texto}");
    }
}
