/*
 * Wraps one purchase document as a row in a review list and derives its state, button visibility
 * and display text from its classification and its already-entered and discarded flags. The row is
 * read-only: the Inventariable setter only calls AlCambiarInventariable, so the owner must rebuild
 * the row to change its classification.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using static PrivoRix.Services.PrototipoCompras;
using Documento = PrivoRix.Services.PrototipoCompras.Documento;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una línea de la revisión del prototipo (P2a, 28-sep-2025): la clasificación del
/// documento con sus sugerencias por línea.
/// </summary>
public sealed class DocumentoPrototipoFila
{
    public Documento D { get; init; } = null!;
    /// <summary>
    /// Without an explicit classification, a row counts as PorDecidir.
    /// </summary>
    public Clasificacion Clase { get; init; } = new(Grupo.PorDecidir, "");
    public bool ModoEsInventario { get; init; } = true;   // true=sugerir Es inv.; false=Es serv.
    public bool YaIngresada { get; init; }
    public bool Descartada { get; init; }

    public bool SinInventario => Clase.Grupo == Grupo.Servicios;
    public bool PorDecidir => Clase.Grupo == Grupo.PorDecidir;
    /// <summary>
    /// Service rows, entered rows and discarded rows cannot be reviewed, while OfreceServicios
    /// still allows discarded rows.
    /// </summary>
    public bool SePuedeRevisar => !YaIngresada && !SinInventario && !Descartada;
    public bool OfreceServicios => !YaIngresada && !SinInventario;

    /// <summary>
    /// Each option hides when the group already matches it, so an Inventario row offers only the
    /// option to mark it as not inventoriable.
    /// </summary>
    public bool MostrarEsInventario => !YaIngresada && Clase.Grupo != Grupo.Inventario;
    public bool MostrarNoEsInventario => !YaIngresada && Clase.Grupo != Grupo.Servicios;
    public string TextoEsInventario => "Inventariable";

    // La casilla no cambia la clasificación por sí misma: avisa a quien la maneja.
    public bool Inventariable
    {
        get => Clase.Grupo == Grupo.Inventario;
        // The comparison skips the callback when the value already matches, so re-setting true on
        // an Inventario row does nothing.
        set { if (value != Inventariable) AlCambiarInventariable?.Invoke(this, value); }
    }
    public bool PuedeCambiarInventariable => !YaIngresada && !Descartada;
    public Action<DocumentoPrototipoFila, bool>? AlCambiarInventariable { get; init; }
    public string TextoNoEsInventario => "No inventariable";

    public string Motivo => Clase.Motivo;

    /// <summary>
    /// A date that fails to parse is shown as its raw text.
    /// </summary>
    public string FechaTexto =>
        DateTime.TryParse(D.Fecha, out var d) ? d.ToString("dd-MM-yyyy") : D.Fecha;
    public string TipoCorto => PrototipoCompras.TipoCorto(D.Tipo);
    public string MontoTexto => "$" + D.Monto.ToString("#,##0", Cl);
    /// <summary>
    /// The checks run in order, so YaIngresada wins over Descartada, and both win over the group.
    /// </summary>
    public string EstadoTexto => YaIngresada ? "Ya ingresada"
        : Descartada ? "Descartada"
        : SinInventario ? "Servicios" : PorDecidir ? "Por decidir" : "Por ingresar";
}
