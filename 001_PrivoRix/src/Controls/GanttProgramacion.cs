using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>Gantt de la programación de la planta: una fila por centro (o etapa) y un bloque por
/// etapa de cada orden, a PxHora píxeles por hora desde el inicio del plan. Al pasar el puntero,
/// el bloque dice su orden; arrastrar un bloque sobre el de otra orden la deja antes (mitad
/// izquierda) o después (mitad derecha) de esa orden.</summary>
public class GanttProgramacion : DibujoBase
{
    public static readonly StyledProperty<IndustriaService.Programa?> DatosProperty =
        AvaloniaProperty.Register<GanttProgramacion, IndustriaService.Programa?>(nameof(Datos));

    public IndustriaService.Programa? Datos
    {
        get => GetValue(DatosProperty);
        set => SetValue(DatosProperty, value);
    }

    public static readonly StyledProperty<double> PxHoraProperty =
        AvaloniaProperty.Register<GanttProgramacion, double>(nameof(PxHora), 14);

    public double PxHora
    {
        get => GetValue(PxHoraProperty);
        set => SetValue(PxHoraProperty, value);
    }

    /// <summary>Lo que hace la vista al soltar: (orden, antes de, después de).</summary>
    public Action<long, long?, long?>? AlMover { get; set; }

    private const double AnchoNombre = 170, AltoRegla = 24, AltoFila = 30;
    private readonly List<(Rect r, IndustriaService.Bloque b)> _bloques = new();
    private IndustriaService.Bloque? _arrastrado;

    static GanttProgramacion()
    {
        AffectsRender<GanttProgramacion>(DatosProperty, PxHoraProperty);
        AffectsMeasure<GanttProgramacion>(DatosProperty, PxHoraProperty);
    }

    private DateTime Fin(IndustriaService.Programa d)
        => d.Bloques.Count == 0 ? d.Desde.AddDays(1) : d.Bloques.Max(b => b.Fin);

    protected override Size MeasureOverride(Size disponible)
    {
        if (Datos is not { } d) return new Size(560, AltoRegla + AltoFila);
        var horas = Math.Max(24, (Fin(d) - d.Desde).TotalHours);
        return new Size(AnchoNombre + horas * PxHora + 20, AltoRegla + Math.Max(1, d.Filas.Count) * AltoFila + 8);
    }

    private double X(DateTime t, DateTime desde) => AnchoNombre + (t - desde).TotalHours * PxHora;

    public override void Render(DrawingContext dc)
    {
        Zonas.Clear();
        _bloques.Clear();
        if (Datos is not { } d) return;
        var guia = new Pen(Guia, 1);
        double alto = AltoRegla + d.Filas.Count * AltoFila;
        // Regla: una marca por día.
        for (var dia = d.Desde.Date; dia <= Fin(d); dia = dia.AddDays(1))
        {
            double x = X(dia, d.Desde);
            if (x < AnchoNombre) continue;
            dc.DrawLine(guia, new Point(x, AltoRegla - 4), new Point(x, alto));
            dc.DrawText(Texto(dia.ToString("ddd dd-MM", Cl), 9.5, Tenue), new Point(x + 3, 4));
        }
        var filas = new Dictionary<string, int>();
        for (int i = 0; i < d.Filas.Count; i++)
        {
            var f = d.Filas[i];
            filas[f.Nombre] = i;
            double y = AltoRegla + i * AltoFila;
            dc.DrawLine(guia, new Point(0, y + AltoFila), new Point(Bounds.Width, y + AltoFila));
            dc.DrawEllipse(Pincel(f.Color), null, new Point(8, y + AltoFila / 2), 4, 4);
            dc.DrawText(Cabe(f.Nombre, 11.5, Tinta, AnchoNombre - 24, true), new Point(16, y + 7));
        }
        foreach (var b in d.Bloques)
        {
            if (!filas.TryGetValue(b.Fila, out var i)) continue;
            double x0 = X(b.Inicio, d.Desde), x1 = Math.Max(x0 + 3, X(b.Fin, d.Desde));
            var r = new Rect(x0, AltoRegla + i * AltoFila + 4, x1 - x0, AltoFila - 8);
            dc.DrawRectangle(Pincel(b.Color, b.EnCurso ? 1 : 0.8), b.Atrasado ? new Pen(Brushes.Red, 2) : null, r, 4, 4);
            if (r.Width > 30)
                dc.DrawText(Cabe("N° " + b.Numero, 10, Brushes.White, r.Width - 6, true), new Point(r.X + 3, r.Y + 4));
            _bloques.Add((r, b));
            Zonas.Add((r, $"Orden N° {b.Numero} · {b.Cliente}\n{b.Etapa}: {b.Inicio:dd-MM HH:mm} → {b.Fin:dd-MM HH:mm}"
                          + $"\nCompromiso {b.Compromiso:dd-MM HH:mm}" + (b.Atrasado ? " (no alcanza)" : "")
                          + (b.SinEstandar ? "\nSin tiempo estándar: se supuso 1 hora" : "")));
        }
    }

    private IndustriaService.Bloque? BloqueEn(Point p)
    {
        for (int i = _bloques.Count - 1; i >= 0; i--)
            if (_bloques[i].r.Contains(p)) return _bloques[i].b;
        return null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _arrastrado = BloqueEn(e.GetPosition(this));
        if (_arrastrado != null) e.Pointer.Capture(this);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var origen = _arrastrado;
        _arrastrado = null;
        e.Pointer.Capture(null);
        var p = e.GetPosition(this);
        if (origen == null || BloqueEn(p) is not { } destino || destino.OrdenId == origen.OrdenId) return;
        var r = _bloques.First(z => z.b == destino).r;
        // Mitad izquierda: antes de esa orden; mitad derecha: después.
        if (p.X < r.Center.X) AlMover?.Invoke(origen.OrdenId, destino.OrdenId, null);
        else AlMover?.Invoke(origen.OrdenId, null, destino.OrdenId);
    }
}
