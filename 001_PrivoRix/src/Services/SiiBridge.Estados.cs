using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Win32;

namespace PrivoRix.Services;

/// <summary>Cliente del puente que vive en Windows junto al pilot.</summary>
public static partial class SiiBridge
{
    /// <summary>Progreso de un proceso del pilot.</summary>
    public sealed record ProgresoPuente(string Referencia, int Paso, string Texto, bool Fin);
    /// <summary>Cuidado visible para el usuario, leído del pilot.</summary>
    public sealed record CuidadoBoleta(string Estado, string Detalle, string Cuando);
    /// <summary>Dibujo que manda el pilot al capturar antes de imprimir.
    /// Pdf = la capa de dibujo; Png = vista rapida; AnchoMm/AltoMm = tamaño del papel.</summary>
    public sealed record DibujoImpresion(byte[] Pdf, byte[] Png, double AnchoMm, double AltoMm);

    /// <summary>
    /// Snapshot of the bridge. Version defaults to an empty string, so a caller that builds a
    /// status without it still compiles; SesionActiva and RutSesion describe the logged-in session.
    /// </summary>
    public sealed partial record Estado(bool Disponible, bool SesionActiva, string RutSesion, string Mensaje, string Version = "");

    /// <summary>Resultado de encender el pilot (o de atacharse al que ya corre).</summary>
    public sealed record Inicio(bool Disponible, bool IniciadoPorGescom, string Mensaje);

    /// <summary>
    /// Carries the bridge status observed after the login attempt, so the caller can refresh its
    /// state without asking again.
    /// </summary>
    public sealed record Acceso(bool Correcto, string Mensaje, Estado Estado);

    /// <summary>
    /// Habilitada says whether this company may invoice; Mensaje holds the reason to show the user.
    /// </summary>
    public sealed record EmpresaFacturable(bool Habilitada, string Rut, string Nombre, string Mensaje);
}
