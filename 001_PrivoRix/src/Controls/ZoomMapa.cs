using System;
using System.Collections.Generic;
using Avalonia;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>
/// Cuentas del zoom del mapa: qué punto queda bajo la pantalla, qué centro deja un punto fijo
/// al cambiar de nivel, qué nivel de teselas se pide y a qué nivel entero se asienta el mapa.
/// Los desplazamientos (rx, ry) son píxeles de pantalla medidos desde el centro del control.
/// </summary>
public static class ZoomMapa
{
    /// <summary>Un zoom a menos de una millonésima de un entero cuenta como entero.</summary>
    public static bool EsEntero(double z) => Math.Abs(z - Math.Round(z)) < 1e-6;

    /// <summary>El punto geográfico que está a (rx, ry) píxeles del centro, con el zoom z.</summary>
    public static GeoPunto GeoBajo(GeoPunto centro, double z, double rx, double ry)
    {
        var (cx, cy) = GeoMat.APixel(centro.Lat, centro.Lng, z);
        return GeoMat.APunto(cx + rx, cy + ry, z);
    }

    /// <summary>El centro que, con el zoom z, deja el punto <paramref name="ancla"/> a (rx, ry) del centro.</summary>
    public static GeoPunto CentroParaAncla(GeoPunto ancla, double z, double rx, double ry)
    {
        var (ax, ay) = GeoMat.APixel(ancla.Lat, ancla.Lng, z);
        return GeoMat.APunto(ax - rx, ay - ry, z);
    }

    /// <summary>El centro corrido (dx, dy) píxeles de pantalla con el zoom z.</summary>
    public static GeoPunto Desplazar(GeoPunto centro, double z, double dx, double dy) => GeoBajo(centro, z, dx, dy);

    /// <summary>Cuánto se agranda una tesela del nivel entero <paramref name="nivel"/> para verse con el zoom z.</summary>
    public static double EscalaTeselas(double z, int nivel) => Math.Pow(2, z - nivel);

    /// <summary>El nivel de teselas para un zoom fraccionario: el entero más cercano, dentro de 0..maximo.</summary>
    public static int NivelTeselas(double z, int maximo) => Math.Clamp((int)Math.Floor(z + 0.5), 0, Math.Max(0, maximo));

    /// <summary>
    /// El nivel entero donde se asienta el mapa tras un zoom fraccionario: hacia donde iba el
    /// gesto (arriba si acercaba, abajo si alejaba), o el más cercano sin dirección.
    /// </summary>
    public static double NivelEstable(double z, double direccion, int minimo, int maximo)
    {
        double nivel = EsEntero(z) ? Math.Round(z)
            : direccion > 0 ? Math.Ceiling(z)
            : direccion < 0 ? Math.Floor(z)
            : Math.Round(z);
        return Math.Clamp(nivel, minimo, maximo);
    }

    /// <summary>
    /// Para volar de una vista a otra con un solo punto quieto: el desplazamiento (desde el
    /// centro) del punto de pantalla que está sobre el mismo lugar al empezar y al terminar.
    /// Sin cambio de zoom no hay tal punto: <c>null</c>.
    /// </summary>
    public static (double, double)? AnclaFija(GeoPunto centroDesde, double zDesde, GeoPunto centroHasta, double zHasta)
    {
        double s = Math.Pow(2, zHasta - zDesde);
        if (Math.Abs(s - 1) < 1e-6) return null;
        var (x0, y0) = GeoMat.APixel(centroDesde.Lat, centroDesde.Lng, zDesde);
        var (x1, y1) = GeoMat.APixel(centroHasta.Lat, centroHasta.Lng, zDesde);
        // (C0 + r)·s = C1·s + r  ⇒  r = s·(C1 − C0) / (s − 1)
        double rx = s * (x1 - x0) / (s - 1);
        double ry = s * (y1 - y0) / (s - 1);
        if (!double.IsFinite(rx) || !double.IsFinite(ry)) return null;
        return (rx, ry);
    }
}

/// <summary>Zoom animado con duración fija (vuelos y asentamiento): de un nivel a otro, con salida suave.</summary>
public sealed class AnimacionZoom
{
    private double _desde;
    private double _inicioMs;
    private double _duracionMs;

    public bool Activa { get; private set; }

    /// <summary>El zoom donde termina.</summary>
    public double Hasta { get; private set; }

    public void Iniciar(double desde, double hasta, double ahoraMs, double duracionMs)
    {
        _desde = desde;
        Hasta = hasta;
        _inicioMs = ahoraMs;
        _duracionMs = Math.Max(1, duracionMs);
        Activa = true;
    }

    public void Detener() => Activa = false;

    public bool Terminada(double ahoraMs) => ahoraMs - _inicioMs >= _duracionMs;

    /// <summary>El zoom en este momento (curva cúbica que frena al llegar).</summary>
    public double Valor(double ahoraMs)
    {
        double t = Math.Clamp((ahoraMs - _inicioMs) / _duracionMs, 0, 1);
        double suave = 1 - Math.Pow(1 - t, 3);
        return _desde + (Hasta - _desde) * suave;
    }
}

/// <summary>
/// Sigue un zoom objetivo que los gestos van moviendo: cada cuadro se acerca a él de forma
/// exponencial (omega más alto = sigue más pegado).
/// </summary>
public sealed class SeguidorZoom
{
    private double _actual;

    public bool Activo { get; private set; }

    public double Objetivo { get; private set; }

    /// <summary>Suma niveles al objetivo; si estaba quieto, parte desde el zoom actual.</summary>
    public void Sumar(double niveles, double zActual, int minimo, int maximo)
    {
        if (!Activo)
        {
            _actual = zActual;
            Objetivo = zActual;
        }
        Objetivo = Math.Clamp(Objetivo + niveles, minimo, maximo);
        Activo = Math.Abs(Objetivo - _actual) > 1e-4;
    }

    public void Detener() => Activo = false;

    /// <summary>Avanza <paramref name="transcurridoMs"/> y devuelve el zoom de este cuadro.</summary>
    public double Paso(double transcurridoMs, double omega)
    {
        if (!Activo) return Objetivo;
        double k = 1 - Math.Exp(-omega * Math.Max(0, transcurridoMs) / 1000);
        _actual += (Objetivo - _actual) * k;
        if (Math.Abs(Objetivo - _actual) < 1e-3)
        {
            _actual = Objetivo;
            Activo = false;
        }
        return _actual;
    }
}

/// <summary>
/// Lo que sigue moviéndose el mapa al soltarlo tras arrastrar: la velocidad de los últimos
/// movimientos, que se va frenando. Paso devuelve cuánto se corre el centro, en píxeles.
/// </summary>
public sealed class Inercia
{
    /// <summary>Solo cuentan los movimientos de los últimos 100 ms.</summary>
    private const double VentanaMs = 100;
    /// <summary>Velocidad (px/ms) bajo la cual no se lanza ni se sigue.</summary>
    private const double VelocidadMinima = 0.05;
    /// <summary>Tiempo (ms) en que la velocidad cae a un 37 %.</summary>
    private const double FrenoMs = 325;

    private double _vx;
    private double _vy;

    private Inercia(double vx, double vy)
    {
        _vx = vx;
        _vy = vy;
    }

    public bool Detenida => Math.Sqrt(_vx * _vx + _vy * _vy) < VelocidadMinima;

    /// <summary>
    /// La inercia de un arrastre, desde las muestras (ms, x, y) del puntero; <c>null</c> si el
    /// puntero ya estaba quieto al soltar o iba muy lento.
    /// </summary>
    public static Inercia? AlSoltar(List<(double, double, double)> muestras, double ahoraMs)
    {
        if (muestras.Count < 2) return null;
        var ultima = muestras[^1];
        // Se detuvo antes de soltar: no hay lanzamiento.
        if (ahoraMs - ultima.Item1 > 60) return null;
        var primera = ultima;
        for (int i = muestras.Count - 1; i >= 0; i--)
        {
            if (ultima.Item1 - muestras[i].Item1 > VentanaMs) break;
            primera = muestras[i];
        }
        double dt = ultima.Item1 - primera.Item1;
        if (dt < 1) return null;
        // El puntero lleva el mapa: el centro se corre al revés de la mano.
        double vx = -(ultima.Item2 - primera.Item2) / dt;
        double vy = -(ultima.Item3 - primera.Item3) / dt;
        var inercia = new Inercia(vx, vy);
        return inercia.Detenida ? null : inercia;
    }

    /// <summary>Cuánto se corre el centro en este cuadro; la velocidad baja según el tiempo transcurrido.</summary>
    public (double, double) Paso(double transcurridoMs)
    {
        double dt = Math.Clamp(transcurridoMs, 0, 100);
        double freno = Math.Exp(-dt / FrenoMs);
        // Lo recorrido en dt con la velocidad que cae exponencialmente.
        double factor = FrenoMs * (1 - freno);
        var paso = (_vx * factor, _vy * factor);
        _vx *= freno;
        _vy *= freno;
        return paso;
    }
}

/// <summary>
/// Distingue la rueda de un mouse (pasos enteros) de un trackpad (fracciones seguidas), y
/// convierte un pellizco en niveles de zoom.
/// </summary>
public sealed class ClasificadorRueda
{
    /// <summary>Eventos más juntos que esto son el mismo gesto.</summary>
    private const double PausaMs = 150;

    private double _ultimoMs = double.NegativeInfinity;
    private bool _continuo;

    /// <summary>Si el gesto viene de un trackpad (o una rueda de alta resolución): zoom continuo.</summary>
    public bool EsContinuo(Vector delta, double ahoraMs)
    {
        bool fraccion = Math.Abs(delta.Y - Math.Round(delta.Y)) > 1e-3 || Math.Abs(delta.X) > 1e-3;
        // Mientras el gesto sigue, una sola fracción lo marca como continuo.
        _continuo = ahoraMs - _ultimoMs > PausaMs ? fraccion : _continuo || fraccion;
        _ultimoMs = ahoraMs;
        return _continuo;
    }

    /// <summary>Niveles de zoom de un desplazamiento continuo: 5 unidades son un nivel.</summary>
    public static double NivelesDeDesplazamiento(double delta) => delta / 5;

    /// <summary>Niveles de zoom de un pellizco: la magnificación multiplica la escala por (1 + m).</summary>
    public static double NivelesDeMagnificacion(double magnificacion) => Math.Log2(Math.Max(0.05, 1 + magnificacion));
}
