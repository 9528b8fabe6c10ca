/*
 * Wraps engineering-change, task, document and revision records from the services in read-only row
 * objects for grid display. Each row keeps its record in an init-only property and works out every
 * other value when it is read, so nothing is cached and the text always follows the record. Switch
 * expressions on state strings pick the labels and brushes, and unknown states fall through to
 * amber or the draft label.
 */
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila de la grilla: un cambio de ingeniería + lo que se muestra de él.
/// </summary>
public class CambioRow
{
    public CambiosIngenieriaService.Cambio C { get; init; } = null!;

    public string Numero => $"N° {C.Numero}";
    public string Fecha => C.Fecha.ToString("dd-MM-yyyy");
    public string Titulo => C.Titulo;

    /// <summary>Qué producto y qué documento toca — lo que mira producción.</summary>
    public string Afecta => string.Join(" · ",
        new[] { C.Producto, C.Documento }.Where(x => x.Length > 0));

    /// <summary>
    /// The reclamo suffix is added only when ReclamoNumero has a value.
    /// </summary>
    public string Motivo => C.MotivoTxt + (C.ReclamoNumero is { } n ? $" (reclamo N° {n})" : "");
    public string Estado => C.EstadoTxt;
    /// <summary>
    /// Any state other than the three named ones shows amber.
    /// </summary>
    public IBrush EstadoFg => C.Estado switch
    {
        "IMPLEMENTADO" => Paleta.Verde,
        "APROBADO"     => Paleta.Azul,
        "RECHAZADO"    => Paleta.Gris,
        _              => Paleta.Ambar,
    };

    /// <summary>"2 de 3 pendientes" · "todas hechas" · "—" si no tiene tareas.</summary>
    public string Tareas
    {
        get
        {
            if (C.Tareas.Count == 0) return "—";
            // A change with tasks and zero pending shows "todas hechas". With 2 of 3 pending it
            // shows "2 de 3 pendientes".
            return C.Pendientes == 0
                ? "todas hechas"
                : $"{C.Pendientes} de {C.Tareas.Count} pendientes";
        }
    }

    public string Vigencia => C.Vigencia?.ToString("dd-MM-yyyy") ?? "—";

    public IBrush EstadoFondo => C.Estado switch
    {
        "IMPLEMENTADO" => Paleta.FondoVerde,
        "APROBADO"     => Paleta.FondoAzul,
        "RECHAZADO"    => Paleta.FondoGris,
        _              => Paleta.FondoAmbar,
    };

    // ── Semáforo propio: primero define, después hace, al final cierra ──────
    private int Paso => C.Estado switch
    {
        "IMPLEMENTADO" => 3,
        "APROBADO"     => 2,
        "RECHAZADO"    => 0,   // terminó sin hacerse: se muestra gris
        _              => 1,
    };
    /// <summary>
    /// Step 1 is amber for every state except RECHAZADO. Steps that have not been reached use
    /// FondoGris, so a rejected change has Gris only on the first step.
    /// </summary>
    public IBrush Paso1 => Paso >= 1 ? Paleta.Ambar : Paleta.Gris;
    public IBrush Paso2 => Paso >= 2 ? Paleta.Azul : Paleta.FondoGris;
    public IBrush Paso3 => Paso >= 3 ? Paleta.Verde : Paleta.FondoGris;

    public bool TieneTareas => C.Tareas.Count > 0;
    /// <summary>
    /// With 3 tasks and 1 pending this gives 200/3 ≈ 66.7. With no tasks it returns 0 without
    /// computing a ratio.
    /// </summary>
    public double TareasPct => C.Tareas.Count == 0 ? 0 : (C.Tareas.Count - C.Pendientes) * 100.0 / C.Tareas.Count;
    public string TareasHechas => $"{C.Tareas.Count - C.Pendientes} de {C.Tareas.Count} tareas hechas";
    public bool TieneAfecta => Afecta.Length > 0;
}

public class TareaCambioRow
{
    public CambiosIngenieriaService.Tarea T { get; init; } = null!;
    public string Que => T.Que;
    public string Responsable => T.Responsable;
    public bool Hecha => T.Hecha;
}

public class DocumentoRow
{
    public DocumentosService.Documento D { get; init; } = null!;
    public string Codigo => D.Codigo;
    public string Titulo => D.Titulo;
    public string Tipo => D.TipoTxt;

    /// <summary>
    /// When both producto and etapa are empty, the joined string is empty and "—" is shown instead.
    /// </summary>
    public string Para => string.Join(" · ", new[] { D.Producto, D.Etapa }.Where(x => x.Length > 0)) is { Length: > 0 } p
        ? p : "—";

    /// <summary>
    /// A document at revision 4 shows "Rev. 4 desde " followed by the date. Without VigenteDesde it
    /// shows only "Rev. 4".
    /// </summary>
    public string Vigente => D.RevisionVigente is int r
        ? $"Rev. {r}" + (D.VigenteDesde is { } d ? $" desde {d:dd-MM-yyyy}" : "")
        : "sin revisión aprobada";

    /// <summary>Ámbar si no hay versión aprobada: ahí no hay control que respetar.</summary>
    public IBrush VigenteFg => D.RevisionVigente != null ? Paleta.Texto : Paleta.Ambar;

    public string Borrador => D.HayBorrador ? "revisión por aprobar" : "";
}

public class RevisionRow
{
    public DocumentosService.Revision R { get; init; } = null!;
    public string Numero => $"Rev. {R.Numero}";
    public string Fecha => R.Fecha.ToString("dd-MM-yyyy");

    /// <summary>Texto del estado de la revisión.</summary>
    public string Estado => R.Estado switch
    {
        "VIGENTE"  => "Vigente",
        "OBSOLETA" => "Obsoleta",
        _          => "Borrador",
    };
    public IBrush EstadoFg => R.Estado switch
    {
        "VIGENTE"  => Paleta.Verde,
        "OBSOLETA" => Paleta.Gris,
        _          => Paleta.Ambar,
    };

    public string Cambios => R.Cambios;
    /// <summary>
    /// The size is shown in KB with no decimals, so 2048 bytes gives "(2 KB)". A size of zero or
    /// less adds no suffix.
    /// </summary>
    public string Archivo => R.Archivo + (R.Bytes > 0 ? $" ({R.Bytes / 1024.0:0} KB)" : "");
    public string Aprobado => R.AprobadoEn is { } a ? $"{R.AprobadoPor} · {a:dd-MM-yyyy}" : "";
    /// <summary>
    /// Only the literal "BORRADOR" counts as a draft here, although Estado shows "Borrador" for any
    /// unknown state.
    /// </summary>
    public bool EsBorrador => R.Estado == "BORRADOR";
}
