/*
 * Row models that views bind to for a customer's sales history and for accounts receivable.
 * HistDocRow takes a raw ISO date, a total and a debt as numbers and derives the paid amount, the
 * owed or paid state and the display strings from them; its Abierto flag, toggled by a command,
 * lets the row expand and collapse. DocumentoCobrarRow holds preformatted text for one receivable
 * document and adds labels and presence flags derived from it, and BloqueCliente groups such
 * documents under one customer. DetalleDocRow, GestionRow and ClienteCobrarRow only carry
 * preformatted text set at initialization.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class HistDocRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long VentaId  { get; init; }
    public string FechaIso { get; init; } = "";
    public string Fecha => InvComun.Fecha(FechaIso);
    public string Documento { get; init; } = "";
    public double TotalNum { get; init; }
    public double DeudaNum { get; init; }
    /// <summary>
    /// Clamped at zero, so an overpaid document never shows a negative payment: Total 1000 with
    /// Deuda 1200 gives 0, not -200.
    /// </summary>
    public double PagadoNum => Math.Max(0, TotalNum - DeudaNum);
    /// <summary>
    /// A debt counts only above 0.5, so a leftover of 0.3 reads as PAGADO and Deuda shows a dash;
    /// Deuda and Estado both depend on this test.
    /// </summary>
    public bool Debe => DeudaNum > 0.5;
    public string Total => "$" + InvComun.N0(TotalNum);
    public string Pagado => "$" + InvComun.N0(PagadoNum);
    public string Deuda => Debe ? "$" + InvComun.N0(DeudaNum) : "—";
    public string Estado => Debe ? "DEBE" : "PAGADO";
    public string MedioPago { get; init; } = "";
    public List<HistorialRow> Lineas { get; init; } = new();
    public List<PagoClienteRow> Abonos { get; init; } = new();
    public bool HayAbonos => Abonos.Count > 0;
    public bool SinLineas => Lineas.Count == 0;
    /// <summary>
    /// With three lines whose first product is "Arroz", this gives "Arroz y 2 más"; with no lines
    /// it gives a dash.
    /// </summary>
    public string ProductosResumen => Lineas.Count == 0 ? "—" : Lineas.Count == 1 ? Lineas[0].Producto : $"{Lineas[0].Producto} y {Lineas.Count - 1} más";

    // Pull-down (expandir/colapsar).
    [ObservableProperty] private bool _abierto = false;
    /// <summary>
    /// The toolkit generates AlternarCommand from this method, and setting the generated Abierto
    /// property raises a change notification, so each invocation flips the expanded state.
    /// </summary>
    [RelayCommand] private void Alternar() => Abierto = !Abierto;
}

// ————————————————————————————————————————————————
// MODELOS DEL DETALLE DE DOCUMENTOS
// ————————————————————————————————————————————————
public class DocumentoCobrarRow
{
    public long VentaId { get; init; }
    public string Cliente { get; init; } = "";
    public string RutCliente { get; init; } = "";
    public string TotalCliente { get; init; } = "";
    public string Nota { get; init; } = "";
    public string Documento { get; init; } = "";
    public string TipoDoc { get; init; } = "";
    public string Folio { get; init; } = "";
    public string Fecha { get; init; } = "";
    public string Vencimiento { get; init; } = "";
    public string Neto { get; init; } = "";
    public string Iva { get; init; } = "";
    public string Total { get; init; } = "";
    public string Abonado { get; init; } = "";
    public string AdeudadoDoc { get; init; } = "";
    /// <summary>
    /// The only numeric amount on this row, kept alongside the formatted AdeudadoDoc text.
    /// </summary>
    public double AdeudadoNum { get; init; }
    public string Dias { get; init; } = "";
    public string MedioPago { get; init; } = "";
    public string EstadoGestion { get; init; } = "";
    public string Direccion { get; init; } = "";
    public string TelefonosCli { get; init; } = "";
    public string Contacto { get; init; } = "";
    public string Email { get; init; } = "";
    public string RutEmpresa { get; init; } = "";
    public bool TieneFactura { get; init; }
    public string Mes { get; init; } = "";

    // Textos pre-formateados para el diseño
    public string RutClienteTexto => "R.U.T. Cliente: " + RutCliente;
    /// <summary>
    /// These flags test Length, so they rely on non-null strings; with the empty default they are
    /// false.
    /// </summary>
    public bool   HayDireccion    => Direccion.Length > 0;
    public bool   HayTelefonos    => TelefonosCli.Length > 0;
    public bool   HayContacto     => Contacto.Length > 0;
    public bool   HayEmail        => Email.Length > 0;
    public string DireccionTexto  => "Dirección: " + Direccion;
    public string ContactoTexto   => "Persona a cargo: " + Contacto;
    /// <summary>
    /// Uses the company RUT when one is set and falls back to the customer's RUT otherwise.
    /// </summary>
    public string RutBox          => "R.U.T.: " + (RutEmpresa.Length > 0 ? RutEmpresa : RutCliente);
    public string FolioTexto      => string.IsNullOrWhiteSpace(Folio) ? "" : "Nº " + Folio;
    public string FechaEmision    => "Fecha Emisión: " + Fecha;
    /// <summary>
    /// With a blank or whitespace Folio, this falls back to the sale id: VentaId 57 gives "N° Venta
    /// 57" and DocMostrar gives "57", while FolioTexto above gives an empty string.
    /// </summary>
    public string NumeroTexto     => !string.IsNullOrWhiteSpace(Folio) ? "Nº " + Folio : $"N° Venta {VentaId}";
    public string DocMostrar      => !string.IsNullOrWhiteSpace(Folio) ? Folio : VentaId.ToString();
    public bool   TieneGestion    => EstadoGestion.Length > 0;
}
public class BloqueCliente
{
    public string Cliente { get; init; } = "";
    public string SubTotal { get; init; } = "";
    /// <summary>
    /// SubTotal is supplied as text and is not computed from these documents.
    /// </summary>
    public List<DocumentoCobrarRow> Docs { get; init; } = new();
}
public class DetalleDocRow
{
    public string Descripcion { get; init; } = "";
    public string Cantidad { get; init; } = "";
    public string Precio { get; init; } = "";
    public string Subtotal { get; init; } = "";
}
public class GestionRow
{
    public string Fecha { get; init; } = "";
    public string Estado { get; init; } = "";
    public string Nota { get; init; } = "";
    public string Usuario { get; init; } = "";
}
public class ClienteCobrarRow
{
    public long ClienteId { get; init; }
    public string Cliente { get; init; } = "";
    public string Rut { get; init; } = "";
    public string Facturado { get; init; } = "";
    public string Adeudado { get; init; } = "";
    public string Documentos { get; init; } = "";
    public string DiasMax { get; init; } = "";
    public string Tramo { get; init; } = "";
    /// <summary>
    /// Gray unless a brush for the aging bracket is given at initialization.
    /// </summary>
    public IBrush PincelTramo { get; init; } = Brushes.Gray;
}
