using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Asistente de la factura electrónica (33) en el SII: muestra el receptor (editable), las
/// líneas, la forma de pago y las referencias; al emitir parte las líneas en las facturas que
/// caben, las llena una a una en la ventana del SII por el puente local, espera cada folio,
/// guarda las ventas (con <c>guardar</c>) y avisa con <c>alTerminar</c>.
/// </summary>
public partial class FacturaSiiAsistenteViewModel : ObservableObject
{
    /// <summary>Tipos de documento que se pueden citar como referencia de la factura.</summary>
    public static IReadOnlyList<string> TiposReferencia { get; } = new[]
    {
        "Orden de Compra", "Nota de Pedido", "Contrato", "Guía de Despacho Electrónica",
        "Factura Electrónica", "Hoja de Entrada de Servicio",
    };

    public static IReadOnlyList<string> FormasPago { get; } = new[] { "Contado", "Crédito", "Sin costo" };

    private readonly string _empresa, _ciudad;
    private readonly string? _ciudadReceptor, _contacto;
    private readonly Func<IReadOnlyList<FacturaEmitida>, (List<long> Ids, string? Error)> _guardar;
    private readonly Action<IReadOnlyList<long>, string> _alTerminar;
    private readonly Action _alCancelar;
    private readonly Func<Action<string>, Task<string?>>? _emitirNc;
    private CancellationTokenSource? _cts;

    public string Titulo { get; }
    public string ReceptorRut { get; }
    /// <summary>La venta admite líneas de «otro ítem» (descripción libre) además de productos.</summary>
    public bool UsaOtroItem { get; }
    public string Aviso { get; }
    public bool HayAviso => Aviso.Length > 0;

    [ObservableProperty] private string _razonSocial;
    [ObservableProperty] private string _giro;
    [ObservableProperty] private string _direccion;
    [ObservableProperty] private string _comuna;
    [ObservableProperty] private string _formaPago = "Contado";

    public ObservableCollection<LineaFacturaSii> Lineas { get; }
    public ObservableCollection<ReferenciaFila> Referencias { get; } = new();

    [ObservableProperty] private string _netoTexto = "";
    [ObservableProperty] private string _ivaTexto = "";
    [ObservableProperty] private string _totalTexto = "";
    [ObservableProperty] private string _partesTexto = "";

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Libre))] private bool _trabajando;
    public bool Libre => !Trabajando;

    /// <summary>Avisos de los PDF que no se pudieron dejar en Descargas.</summary>
    public List<string> AvisosPdf { get; } = new();
    /// <summary>Folios ya guardados en Gescom (aunque la serie no haya terminado).</summary>
    public IReadOnlyList<string> FoliosGuardados => _folios;
    private readonly List<string> _folios = new();

    /// <summary>Guardar cada factura apenas se emite, en vez de todas al final.</summary>
    public bool GuardarCadaUna { get; set; }
    /// <summary>Se llama tras guardar cada parte (sólo con <see cref="GuardarCadaUna"/>).</summary>
    public Action<FacturaEmitida>? AlGuardarParte { get; set; }

    public FacturaSiiAsistenteViewModel(string titulo, string empresa, string ciudad, string receptorBusqueda,
        SiiBridge.DatosReceptor receptor, IReadOnlyList<LineaFacturaSii> lineas, bool usaOtroItem,
        Func<IReadOnlyList<FacturaEmitida>, (List<long> Ids, string? Error)> guardar,
        Action<IReadOnlyList<long>, string> alTerminar, Action alCancelar,
        Func<Action<string>, Task<string?>>? emitirNc = null, string? aviso = null)
    {
        Titulo = titulo;
        _empresa = empresa;
        _ciudad = ciudad;
        ReceptorRut = receptorBusqueda;
        _razonSocial = receptor.RazonSocial;
        _giro = receptor.Giro;
        _direccion = receptor.Direccion ?? "";
        _comuna = receptor.Comuna ?? "";
        _ciudadReceptor = receptor.Ciudad;
        _contacto = receptor.Contacto;
        Lineas = new ObservableCollection<LineaFacturaSii>(lineas);
        UsaOtroItem = usaOtroItem;
        _guardar = guardar;
        _alTerminar = alTerminar;
        _alCancelar = alCancelar;
        _emitirNc = emitirNc;
        Aviso = aviso ?? "";
        foreach (var l in Lineas) l.AlCambiar = Recalcular;
        Referencias.CollectionChanged += (_, _) => Recalcular();
        Recalcular();
    }

    private void Recalcular()
    {
        var (neto, exento, iva, total) = EmisionFacturas.Totales(Lineas);
        NetoTexto = "$" + (neto + exento).ToString("N0", EmisionFacturas.Cl);
        IvaTexto = "$" + iva.ToString("N0", EmisionFacturas.Cl);
        TotalTexto = "$" + total.ToString("N0", EmisionFacturas.Cl);
        int n = EmisionFacturas.Partes(Lineas, EmisionFacturas.RenglonesExtras(Referencias.Count, 0)).Count;
        PartesTexto = n > 1 ? $"Se emitirán {n} facturas (no cabe todo en una)." : "";
    }

    [RelayCommand]
    private void AgregarReferencia() => Referencias.Add(new ReferenciaFila());

    [RelayCommand]
    private void QuitarReferencia(ReferenciaFila? r)
    {
        if (r is not null) Referencias.Remove(r);
    }

    private void Avanzar(string texto)
    {
        Estado = texto;
        EstadoEsError = false;
    }

    private void Fallo(string texto)
    {
        Estado = texto;
        EstadoEsError = true;
    }

    [RelayCommand]
    private async Task Emitir()
    {
        if (Trabajando) return;
        if (RazonSocial.Trim().Length == 0) { Fallo("Falta la razón social del receptor."); return; }
        if (Giro.Trim().Length == 0) { Fallo("Falta el giro del receptor."); return; }
        if (Lineas.Count == 0) { Fallo("La factura no tiene líneas."); return; }
        if (Lineas.Any(l => l.Cantidad <= 0 || l.PrecioNeto < 0)) { Fallo("Hay líneas con cantidad o precio inválido."); return; }

        Trabajando = true;
        _cts = new CancellationTokenSource();
        try
        {
            // Primero la nota de crédito que anula el documento de origen, si la hay.
            if (_emitirNc is not null && await _emitirNc(Avanzar) is { } errNc) { Fallo(errNc); return; }

            var receptor = new SiiBridge.DatosReceptor(RazonSocial.Trim(), Giro.Trim(), Direccion.Trim(),
                Comuna.Trim(), _ciudadReceptor, _contacto);
            var refs = Referencias.Where(r => r.Tipo.Length > 0)
                .Select(r => new SiiBridge.ReferenciaFactura(r.Tipo, r.Folio.Trim(), r.Fecha, r.Razon.Trim())).ToList();
            var opcionales = refs.Count > 0
                ? new SiiBridge.OpcionalesFactura(refs, Array.Empty<SiiBridge.PagoFactura>(), "", "", null)
                : null;
            var partes = EmisionFacturas.Partes(Lineas, EmisionFacturas.RenglonesExtras(refs.Count, 0));
            var emitidas = new List<FacturaEmitida>();
            var ventas = new List<long>();
            for (int i = 0; i < partes.Count; i++)
            {
                if (partes.Count > 1) Avanzar($"Factura {i + 1} de {partes.Count}: preparando el borrador en el SII…");
                var (error, factura) = await EmisionFacturas.EmitirParteAsync(i + 1, _empresa, _ciudad, ReceptorRut,
                    receptor, DateTime.Today, FormaPago, "", partes[i], Avanzar, _cts.Token, opcionales);
                if (error is not null || factura is null)
                {
                    Fallo(error ?? "No se emitió la factura.");
                    break;
                }
                factura = factura with { DePartes = partes.Count };
                emitidas.Add(factura);
                DejarPdf(factura);
                if (!GuardarCadaUna) continue;
                var (ids, errGuardar) = _guardar(new[] { factura });
                if (errGuardar is not null) { Fallo("La factura N° " + factura.Folio + " se emitió pero no se guardó: " + errGuardar); break; }
                ventas.AddRange(ids);
                _folios.Add(factura.Folio);
                AlGuardarParte?.Invoke(factura);
            }
            if (EstadoEsError) return;

            if (!GuardarCadaUna)
            {
                var (ids, errGuardar) = _guardar(emitidas);
                if (errGuardar is not null)
                {
                    Fallo("Se emitió en el SII (N° " + string.Join(", ", emitidas.Select(f => f.Folio)) +
                          ") pero no se guardó en Gescom: " + errGuardar);
                    return;
                }
                ventas = ids;
                _folios.AddRange(emitidas.Select(f => f.Folio));
            }
            var mensaje = emitidas.Count == 1
                ? "Factura N° " + emitidas[0].Folio + " emitida y guardada."
                : "Facturas N° " + string.Join(", ", emitidas.Select(f => f.Folio)) + " emitidas y guardadas.";
            _alTerminar(ventas, mensaje);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("FacturaSiiAsistente.Emitir", ex);
            Fallo("No se pudo emitir: " + ex.Message);
        }
        finally
        {
            Trabajando = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Deja el PDF de la factura en Descargas; si no se puede, lo anota en los avisos.</summary>
    private void DejarPdf(FacturaEmitida f)
    {
        if (f.Pdf.Length == 0) { AvisosPdf.Add("La factura N° " + f.Folio + " llegó sin PDF."); return; }
        try { File.WriteAllBytes(Carpetas.RutaLibre("Factura " + f.Folio, ".pdf"), f.Pdf); }
        catch (Exception ex) { AvisosPdf.Add("No se pudo guardar el PDF de la factura N° " + f.Folio + ": " + ex.Message); }
    }

    /// <summary>Durante la emisión corta la espera (el puente cierra su ventana); si no, cierra el asistente.</summary>
    [RelayCommand]
    private void Cancelar()
    {
        if (Trabajando) { _cts?.Cancel(); return; }
        _alCancelar();
    }
}
