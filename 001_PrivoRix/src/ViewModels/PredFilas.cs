/*
 * Row models for a purchase-prediction screen. Each class wraps raw predictor data or strings
 * formatted by whoever builds it, and exposes init-only or computed properties for a view to bind
 * to. PredFilaCliente derives display text, state flags and contact availability from one
 * PredCliente, using static helpers on PredictorPedidosViewModel and PredictorService.
 * PredFilaDetalle points back to its parent client row and holds product and document sub-rows.
 * Tree nodes, lost-client rows, evidence lines and key-value rows carry ready-made strings.
 */
using System;
using Avalonia.Media;
using Avalonia;
using PrivoRix.Services;
using System.Collections.Generic;

namespace PrivoRix.ViewModels;

public class PredFilaCliente
{
    /// <summary>
    /// C defaults to null!, so every computed property below that reads C throws if the row is
    /// built without setting it.
    /// </summary>
    public PredCliente C { get; init; } = null!;
    public List<PredItemPedir> Pedir { get; init; } = new();   // todos los productos que toca pedir
    public List<PredProducto> PedirProductos { get; init; } = new();
    public string Mas { get; init; } = "";
    public string PedirTooltip { get; init; } = "";

    public bool HayPedir { get => Pedir.Count > 0; }
    /// <summary>
    /// Mas defaults to an empty string, so HayMas stays false unless the creator supplies text.
    /// </summary>
    public bool HayMas { get => Mas.Length > 0; }
    public string Cliente { get => C.Cliente; }
    /// <summary>
    /// Joins Rut, an optional Comuna and the visit count with " · ". With an empty Comuna and 5
    /// visits this gives "&lt;rut&gt; · 5 compras".
    /// </summary>
    public string Extra { get => C.Rut + (C.Comuna.Length > 0 ? " · " + C.Comuna : "")
        + $" · {C.Visitas} compras"; }
    public string EstadoTexto { get => PredictorPedidosViewModel.Etiqueta(C.Estado); }
    /// <summary>
    /// The state flags compare exact lowercase strings, so a state outside these five values leaves
    /// every flag false.
    /// </summary>
    public bool EsVentana { get => C.Estado == "ventana"; }
    public bool EsAtrasado { get => C.Estado == "atrasado"; }
    public bool EsRiesgo { get => C.Estado == "riesgo"; }
    public bool EsAlDia { get => C.Estado == "al_dia"; }
    public bool EsDormido { get => C.Estado == "dormido"; }
    public string Ultima { get => C.Ultima.ToString("dd-MM-yyyy"); }
    public string UltimaRel { get => PredictorPedidosViewModel.Rel(C.Dias); }
    /// <summary>
    /// Rounds half away from zero before formatting, so a cycle of 7.5 shows as "cada ~8 d".
    /// </summary>
    public string Ciclo { get => $"cada ~{Math.Round(C.Ciclo, MidpointRounding.AwayFromZero):0} d"; }
    public string Variacion { get => "± " + Math.Round(C.Variacion, MidpointRounding.AwayFromZero).ToString("0") + " d"; }
    public string Proxima { get => C.Proxima.ToString("dd-MM-yyyy"); }
    public string ProximaRel { get => PredictorPedidosViewModel.RelFut(C.DiasRest); }
    /// <summary>
    /// These three flags split DiasRest into ranges. A negative value means overdue, 0 through 3
    /// inclusive means soon, and anything above 3 means normal.
    /// </summary>
    public bool ProximaVencida { get => C.DiasRest < 0; }
    public bool ProximaPronto { get => C.DiasRest >= 0 && C.DiasRest <= 3; }
    public bool ProximaNormal { get => C.DiasRest > 3; }
    public string Monto { get => PredictorPedidosViewModel.Fmt(C.MontoEsp); }
    /// <summary>
    /// Any confidence other than "alta" or "media" shows a single filled dot, followed by the raw
    /// value.
    /// </summary>
    public string ConfianzaTexto { get => (C.Confianza == "alta" ? "●●●" : C.Confianza == "media" ? "●●○" : "●○○") + " " + C.Confianza; }
    public bool TendSube { get => C.Tendencia == "sube"; }
    public bool TendBaja { get => C.Tendencia == "baja"; }
    public bool TendEstable { get => C.Tendencia == "estable"; }
    public string? Wsp { get => PrivoRix.Services.PredictorService.TelWsp(C.Telefono); }
    public bool HayWsp { get => Wsp != null; }
    /// <summary>
    /// HayTel checks only for a non-blank phone, independently of whether TelWsp produced a
    /// WhatsApp link.
    /// </summary>
    public bool HayTel { get => C.Telefono.Trim().Length > 0; }
    public string TelTooltip { get => "WhatsApp " + C.Telefono; }
}

public class PredFilaDetalle
{
    public PredFilaCliente Padre { get; init; } = null!;
    public bool Cargando { get; init; }
    public List<PredProductoDetalleFila> Toca { get; init; } = new();
    public List<PredDocumentoFila> Documentos { get; init; } = new();
    public string TituloToca { get; init; } = "";
    public bool HayToca { get => Toca.Count > 0; }
    /// <summary>
    /// Both HayToca and SinToca are false while Cargando is true, so the empty-list message is held
    /// back during loading.
    /// </summary>
    public bool SinToca { get => !Cargando && Toca.Count == 0; }
    public bool HayDocumentos { get => Documentos.Count > 0; }
}

public class PredProductoDetalleFila
{
    public string Nombre { get; init; } = "";
    public string Cada { get; init; } = "";
    public string Ultima { get; init; } = "";
    public string CantTipica { get; init; } = "";
}

public class PredDocumentoFila
{
    public long Id { get; init; }
    public string Fecha { get; init; } = "";
    public string Texto { get; init; } = "";
    public string Total { get; init; } = "";
}

public class PredFilaVacia
{
    public bool HayExtra { get => Extra.Length > 0; }
    public string Mensaje { get; init; } = "";
    public string Extra { get; init; } = "";
    // Últimos clientes, clickeables.
    public List<PredAtajo> Atajos { get; init; } = new();
}

public class PredAtajo
{
    public string Destino { get; init; } = "";   // id del menú Main (p. ej. menuCliente)
    public string Texto { get; init; } = "";
}

/// Una fila del árbol del aplicado (categoría o artículo), sangrada por nivel.
public class PredNodo
{
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Cuenta { get; init; } = "";
    public string CuentaTooltip { get; init; } = "";
    public string Recompra { get; init; } = "";
    public List<long> Pids { get; init; } = new();
    public int Nivel { get; init; }
    // Checkbox tri-estado (null = mixto).
    public bool? Marcado { get; init; }
    public bool Abierto { get; init; }
    public bool HayRecompra { get => Recompra.Length > 0; }
    /// <summary>
    /// Levels 0 and 1 can expand. A level-2 article gets no chevron, whatever Abierto says.
    /// </summary>
    public bool TieneHijos { get => Nivel < 2; }            // artículo no se expande
    public string Chevron { get => !TieneHijos ? "" : (Abierto ? "▾" : "▸"); }
    public bool Atenuado { get; init; }
    /// <summary>
    /// A dimmed node renders at 0.45 opacity instead of full.
    /// </summary>
    public double Opacidad { get => Atenuado ? 0.45 : 1.0; }
    public bool Negrita { get => Nivel == 0; }
    /// <summary>
    /// Indents 20 units per level, so a level-2 node gets a left margin of 40.
    /// </summary>
    public Thickness Sangria { get => new(Nivel * 20, 0, 0, 0); }
}

/// Una fila (cliente o producto) de "Clientes perdidos".
public class PredPerdidoFila
{
    public PredPerdido P { get; init; } = null!;
    public string Nombre { get => P.RazonSocial; }
    public string Meta { get; init; } = "";
    public string? Wsp { get => PredictorService.TelWsp(P.Telefono); }
    public bool HayWsp { get => Wsp != null; }
    public bool HayTel { get => P.Telefono.Trim().Length > 0; }
    public bool HayEmail { get => P.Email.Trim().Length > 0; }
    /// <summary>
    /// SinProductos and SinGestiones let the view show empty placeholders when the lists built for
    /// this row have no lines.
    /// </summary>
    public bool SinProductos { get => Productos.Count == 0; }
    public bool SinGestiones { get => Gestiones.Count == 0; }
    public List<PredLinea> Productos { get; init; } = new();
    public List<PredLinea> Gestiones { get; init; } = new();
}

/// Línea de evidencia: izquierda · resultado (chip coloreado) · derecha (secundaria).
public class PredLinea
{
    public string Izq { get; init; } = "";
    public string Res { get; init; } = "";
    public string ResClave { get; init; } = ""; // bruta para el color del chip
    public string Der { get; init; } = "";
    /// <summary>
    /// HayRes looks at the display text Res, while the colour flags look only at ResClave.
    /// </summary>
    public bool HayRes { get => Res.Length > 0; }
    /// <summary>
    /// Each known ResClave sets exactly one colour flag. An unlisted key leaves all four colour
    /// flags false.
    /// </summary>
    public bool ResVerde { get => ResClave is "compromiso" or "recuperado"; }
    public bool ResAzul { get => ResClave is "contactado"; }
    public bool ResRojo { get => ResClave is "no_interesado"; }
    public bool ResGris { get => ResClave is "sin_respuesta"; }
}

/// Ficha del cliente: una fila clave-valor.
public class PredKv
{
    public string Clave { get; init; } = "";
    public string Valor { get; init; } = "";
}

/// Ficha del cliente: un producto de un documento del historial.
public class PredDocItem
{
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Cant { get; init; } = "";
    public string Precio { get; init; } = "";
    public string Subtotal { get; init; } = "";
}
