/*
 * Wraps records from ObrasService in display rows for the works, progress, payment-statement,
 * statement-line, expense, note, attachment, event and protocol listings. Each row takes its
 * record through an init-only property and works out every text and brush again on each read, so
 * nothing is cached. Dates use dd-MM-yyyy, amounts get a "$" prefix through InvComun.N0,
 * quantities are formatted with InvComun.Cl, and missing values show "—". ImportanciaItem hands
 * out shared fixed instances, while FotoMini and ProtocoloMarca raise change notifications so
 * bound views follow thumbnail and check changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.ObrasService;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Only the state half of the tuple is compared with EstadoFiltro; the date plays no part.
    /// </summary>
    private bool EsDelEstadoFiltro((string Fecha, string Estado) e) => e.Estado == EstadoFiltro;
}

/// <summary>
/// Una obra de un cliente.
/// <para>Una fila de un listado.</para>
/// </summary>
public class ObraRow
{
    /// <summary>
    /// Declared with null!, so it must be set in the object initializer; every derived property
    /// below dereferences it.
    /// </summary>
    public ObrasService.Obra O { get; init; } = null!;
    public double Contrato { get; init; }
    public double? Avance { get; init; }

    public string Codigo => O.Codigo;
    public string Nombre => O.Nombre;
    public string Cliente => O.Cliente.Length > 0 ? O.Cliente : "—";

    public string Plazo
    {
        get
        {
            // Without a start date the whole cell is a dash, even when an end date exists; a start
            // date alone prints with no " al " suffix.
            if (O.Inicio is not { } i) return "—";
            var t = O.Termino is { } f ? $" al {f:dd-MM-yyyy}" : "";
            return $"{i:dd-MM-yyyy}{t}";
        }
    }

    public string Estado => NombreEstado(O.Estado).ToUpperInvariant();

    /// <summary>
    /// Any state code besides the three listed falls to amber; EstadoBg must keep the same cases so
    /// text and background match.
    /// </summary>
    public IBrush EstadoFg => O.Estado switch
    {
        "EN_EJECUCION" => Paleta.Azul, "TERMINADA" => Paleta.Verde, "ANULADA" => Paleta.Rojo, _ => Paleta.Ambar
    };

    public IBrush EstadoBg => O.Estado switch
    {
        "EN_EJECUCION" => Paleta.FondoAzul, "TERMINADA" => Paleta.FondoVerde, "ANULADA" => Paleta.FondoRojo, _ => Paleta.FondoAmbar
    };

    public string ContratoTxt => "$" + InvComun.N0(Contrato);
    /// <summary>
    /// A null advance shows a dash; 12.34 prints as "12.3 %" using the InvComun.Cl number format.
    /// </summary>
    public string AvanceTxt => Avance is { } p ? p.ToString("0.0", InvComun.Cl) + " %" : "—";
}

/// <summary>
/// Un movimiento del historial.
/// <para>Una fila de un listado.</para>
/// </summary>
public class AvanceRow
{
    public ObrasService.Avance A { get; init; } = null!;

    public string Fecha => A.Fecha.ToString("dd-MM-yyyy");
    public string Partida => A.Partida;

    /// <summary>
    /// Only positive quantities get an explicit "+"; negatives carry their own minus and zero gets
    /// no sign.
    /// </summary>
    public string CantidadTxt => (A.Cantidad > 0 ? "+" : "") +
                                 A.Cantidad.ToString("#,##0.##", InvComun.Cl) + " " + A.Unidad;

    public string Observaciones => A.Observaciones;
}

/// <summary>
/// Un estado de pago.
/// <para>Una fila de un listado.</para>
/// </summary>
public class EstadoPagoRow
{
    public ObrasService.EstadoPago E { get; init; } = null!;

    private static string P(double v) => "$" + InvComun.N0(v);

    public string Numero => $"N° {E.Numero}";
    public string Fecha => E.Fecha.ToString("dd-MM-yyyy");
    public string MontoTxt => P(E.Monto);
    public string RetencionTxt => P(E.Retencion);

    public string AnticipoTxt => E.AnticipoDesc > 0 ? P(E.AnticipoDesc) : "—";

    public string NetoTxt => P(E.Neto);
    public string TotalTxt => P(E.Total);
    public string Factura => E.Factura.Length > 0 ? E.Factura : "—";

    /// <summary>
    /// Checks run in order: annulled wins, then unpaid splits into FACTURADO or EMITIDO, then paid
    /// adds the day and month only when a payment date exists and the statement is not invoiced.
    /// </summary>
    public string Estado
    {
        get
        {
            if (E.Estado == "ANULADO") return "ANULADO";
            if (!E.Pagado) return E.Facturado ? "FACTURADO" : "EMITIDO";
            return E.FechaPago is { } p && !E.Facturado ? $"PAGADO {p:dd-MM}" : "PAGADO";
        }
    }

    /// <summary>
    /// StartsWith is needed because the paid text may end in a date suffix, which a switch would
    /// not match; EstadoBg uses the same test.
    /// </summary>
    public IBrush EstadoFg => Estado.StartsWith("PAGADO") ? Paleta.Verde
        : Estado switch { "ANULADO" => Paleta.Rojo, "FACTURADO" => Paleta.Ambar, _ => Paleta.Azul };

    public IBrush EstadoBg => Estado.StartsWith("PAGADO") ? Paleta.FondoVerde
        : Estado switch { "ANULADO" => Paleta.FondoRojo, "FACTURADO" => Paleta.FondoAmbar, _ => Paleta.FondoAzul };

    /// <summary>
    /// Tests the stored E.Estado code, not the display text built above.
    /// </summary>
    public bool PuedePagar => E.Estado == "EMITIDO" && !E.Facturado;
    public bool PuedeFacturar => E.Vigente && !E.Facturado && E.Estado != "PAGADO";

    /// <summary>
    /// Se puede anular solo el último estado de pago vigente.
    /// </summary>
    public bool EsUltimoVigente { get; init; }
    /// <summary>
    /// EsUltimoVigente defaults to false, so annulment stays blocked unless the creator sets it.
    /// </summary>
    public bool PuedeAnular => E.Estado != "ANULADO" && EsUltimoVigente && !E.Facturado;

    public string FormaPago => E.Pagado && E.FormaPago.Length > 0 ? E.FormaPago : "—";

    public bool TieneAdjuntos => E.Adjuntos > 0;
    /// <summary>
    /// Zero adjuntos gives "0 documentos"; only exactly one uses the singular.
    /// </summary>
    public string AdjuntosTxt => E.Adjuntos == 1 ? "1 documento" : $"{E.Adjuntos} documentos";
}

/// <summary>
/// Una línea de un estado de pago: una partida con lo anterior, lo del período y lo acumulado
/// hasta ese estado.
/// </summary>
public class LineaEpRow
{
    public ObrasService.LineaEp L { get; init; } = null!;

    /// <summary>
    /// Trim drops the joining space when either the item or the description is empty.
    /// </summary>
    public string Partida => (L.Item + " " + L.Descripcion).Trim();
    public string Anterior => L.Anterior.ToString("#,##0.##", InvComun.Cl);
    public string Periodo => L.Periodo.ToString("#,##0.##", InvComun.Cl) + " " + L.Unidad;

    public string Acumulado
    {
        get
        {
            // With no percentage the cell is a dash even when an accumulated quantity exists; the
            // percentage is rounded to a whole number.
            if (L.Pct is not { } p) return "—";
            return $"{L.Acumulado.ToString("#,##0.##", InvComun.Cl)} ({p:0} %)";
        }
    }

    public string PuTxt => "$" + InvComun.N0(L.PrecioUnit);
    public string MontoTxt => "$" + InvComun.N0(L.Monto);
}

/// <summary>
/// Un gasto de la obra.
/// <para>Una fila de un listado.</para>
/// </summary>
public class GastoRow
{
    private const string PrefijoRetiro = "Retiro de ";

    public ObrasService.Gasto G { get; init; } = null!;

    public string Fecha => G.Fecha.ToString("dd-MM-yyyy");
    public string Tipo => NombreTipo(G.Tipo);

    /// <summary>
    /// A quantity marks a gasto taken from the warehouse, and it is appended to the description.
    /// </summary>
    public string Descripcion => G.Cantidad is { } c
        ? G.Descripcion + " · " + c.ToString("#,##0.##", InvComun.Cl) + " (desde bodega)"
        : G.Descripcion;

    public string Partida => G.Partida.Length > 0 ? G.Partida : "General";
    public string Proveedor => G.Proveedor;

    public string Retiro
    {
        get
        {
            // An explicit Retiro wins; otherwise a Documento such as "Retiro de Bodega A · Doc 5"
            // yields "Bodega A", the text before the first separator; anything else yields an
            // empty string.
            if (G.Retiro.Length > 0) return G.Retiro;
            if (!G.Documento.StartsWith(PrefijoRetiro, StringComparison.Ordinal)) return "";
            return G.Documento[PrefijoRetiro.Length..].Split(" · ")[0];
        }
    }

    public string Documento
    {
        get
        {
            // The guide number takes priority, then the withdrawal id. Only then is the raw
            // Documento used, and a "Retiro de" prefix is replaced by whatever follows the first "
            // · ", or by a dash when there is no separator.
            if (G.GuiaNumero is { } guia) return $"Guía N° {guia}";
            if (G.RetiroId is { } retiro) return $"Retiro N° {retiro}";
            if (!G.Documento.StartsWith(PrefijoRetiro, StringComparison.Ordinal)) return G.Documento;
            var partes = G.Documento.Split(" · ");
            return partes.Length > 1 ? string.Join(" · ", partes[1..]) : "—";
        }
    }

    public string MontoTxt => "$" + InvComun.N0(G.Monto);
}

/// <summary>
/// Importancia de una nota como se elige: la marca y el nombre.
/// «Todas» solo vale para filtrar, no para escribir una nota.
/// </summary>
public sealed class ImportanciaItem
{
    public int Nivel { get; init; }
    /// <summary>
    /// Level 0 is the "Todas" filter entry, which has no mark.
    /// </summary>
    public string Marca => Nivel == 0 ? "" : MarcaImportancia(Nivel);
    public string Nombre => Nivel == 0 ? "Todas" : NombreImportancia(Nivel);
    public string Texto => Nivel == 0 ? Nombre : Marca + "  " + Nombre;

    public bool EsTodas => Nivel == 0;
    public bool EsBaja => Nivel == 1;
    public bool EsMedia => Nivel == 2;
    public bool EsAlta => Nivel == 3;

    public override string ToString() => Texto;

    /// <summary>
    /// De indexes this array by level minus one, so the order 1, 2, 3 must hold.
    /// </summary>
    public static readonly ImportanciaItem[] Niveles =
    [
        new() { Nivel = 1 },
        new() { Nivel = 2 },
        new() { Nivel = 3 },
    ];

    /// <summary>
    /// Level 0 is placed first; this list is only for filter pickers.
    /// </summary>
    public static readonly ImportanciaItem[] ConTodas =
        new ImportanciaItem[] { new() { Nivel = 0 } }.Concat(Niveles).ToArray();

    /// <summary>
    /// Out-of-range levels are clamped, so 0 maps to level 1 and 7 to level 3. The returned object
    /// is the same instance held in Niveles.
    /// </summary>
    public static ImportanciaItem De(int nivel) => Niveles[Math.Clamp(nivel, 1, 3) - 1];
}

public sealed class FotoAdjunta
{
    public Bitmap? Mini { get; init; }
    /// <summary>
    /// True when no thumbnail could be made.
    /// </summary>
    public bool SinMini => Mini is null;
    public string Nombre { get; init; } = "";
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
}

/// <summary>
/// Una foto de una nota, con su miniatura.
/// </summary>
public partial class FotoMini : ObservableObject
{
    public long NotaId { get; init; }
    public int Casilla { get; init; }
    public string Nombre { get; init; } = "";
    public string Fecha { get; init; } = "";

    /// <summary>
    /// The generated Mini property also notifies SinMini, so placeholders hide once a thumbnail
    /// arrives.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SinMini))]
    private Bitmap? _mini;

    public bool SinMini => Mini is null;
}

/// <summary>Una nota de la bitácora, con sus fotos.</summary>
public class NotaRow
{
    public ObrasService.Nota N { get; init; } = null!;

    public string Fecha => N.Fecha.ToString("dd-MM-yyyy");
    public string Texto => N.Texto;
    public string Autor => N.Autor;
    public bool ConFoto => N.ConFoto;

    public string Tipo => N.Tipo;

    public ImportanciaItem Importancia => ImportanciaItem.De(N.Importancia);
    /// <summary>
    /// The bounds match the clamp in ImportanciaItem.De, so a level outside 1 to 3 still sets
    /// exactly one flag.
    /// </summary>
    public bool EsBaja => N.Importancia <= 1;
    public bool EsMedia => N.Importancia == 2;
    public bool EsAlta => N.Importancia >= 3;

    public List<FotoMini> Fotos { get; init; } = new();
}

/// <summary>
/// Un documento adjunto a un estado de pago.
/// <para>Una fila de un listado.</para>
/// </summary>
public class AdjuntoEpRow
{
    public ObrasService.AdjuntoEp A { get; init; } = null!;

    public string Nombre => A.Nombre;
    public string Detalle => $"{Tamano(A.Tamano)} · {A.Fecha:dd-MM-yyyy HH:mm}" +
                             (A.Autor.Length > 0 ? " · " + A.Autor : "");

    public bool EsPdf => A.Nombre.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB, floored and at least 1, so 300 bytes gives "1 KB"
    /// and 5000 gives "4 KB". Otherwise it is shown in MB with one decimal, so 1572864 gives "1.5
    /// MB".
    /// </summary>
    private static string Tamano(long b) => b < 1024 * 1024
        ? $"{Math.Max(1, b / 1024)} KB"
        : $"{b / 1024.0 / 1024:0.#} MB";
}

/// <summary>
/// Un evento del registro.
/// <para>Una fila de un listado.</para>
/// </summary>
public class EventoEpRow
{
    public ObrasService.EventoEp E { get; init; } = null!;

    public string Cuando => E.Fecha.ToString("dd-MM-yyyy HH:mm");
    public string Quien => E.Usuario;
    public string Texto => E.Texto;

    /// <summary>
    /// Both "warning" and "danger" count as warnings; any other severity does not.
    /// </summary>
    public bool EsAviso => E.Severidad is "warning" or "danger";
}

/// <summary>
/// Una marca del protocolo, algunas veces con referencia.
/// <para>Una fila de un listado.</para>
/// </summary>
public partial class ProtocoloMarca : ObservableObject
{
    public ProtocoloMarca(long id, string nombre)
    {
        Id = id;
        Nombre = nombre;
    }

    [ObservableProperty] private bool _marcado;
    /// <summary>
    /// Defaults to "Zona", which leaves PideVeces false.
    /// </summary>
    public string Repite { get; init; } = "Zona";

    public string Referencia { get; init; } = "";
    [ObservableProperty] private string _veces = "";
    public long Id { get; }
    public string Nombre { get; }
    public bool TieneReferencia => Referencia.Length > 0;

    /// <summary>
    /// Compares the name TerrenoService gives for Repite against "Zona".
    /// </summary>
    public bool PideVeces => TerrenoService.NombreRepite(Repite) != "Zona";
    /// <summary>Solo para la fila que ya está marcada: recién cuando se marca es que aparece
    /// el campo de la cantidad.</summary>
    public bool MostrarVeces => PideVeces && Marcado;

    /// <summary>
    /// Lowercases the word and adds "es" after l or r, otherwise "s"; "Nivel" gives "niveles" and
    /// "Piso" gives "pisos".
    /// </summary>
    public string RepitePlural =>
        Repite.ToLowerInvariant() + (Repite.EndsWith("l", StringComparison.OrdinalIgnoreCase) || Repite.EndsWith("r", StringComparison.OrdinalIgnoreCase) ? "es" : "s");
    public string VecesRotulo => "N° de " + RepitePlural;

    /// <summary>
    /// MostrarVeces depends on Marcado, which the generated setter does not know, so it is raised
    /// here by hand; without this the quantity field would not appear on checking.
    /// </summary>
    partial void OnMarcadoChanged(bool value)
    {
        OnPropertyChanged(nameof(MostrarVeces));
    }
}
