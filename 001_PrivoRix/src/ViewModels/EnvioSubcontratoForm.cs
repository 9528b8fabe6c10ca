/*
 * Runs a dialog that either sends an order stage to an outside supplier or records its return.
 * AbrirEnvio or AbrirRecepcion fills the fields and private ids and then sets Abierto. The Guardar
 * command calls Confirmar, which checks the cost text and then calls SubcontratosService.Enviar or
 * Recibir depending on EsRecepcion. On success the dialog closes and the message goes to
 * AlGuardar; on failure Error holds the text and the dialog stays open.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;
using System.Collections.Generic;

namespace PrivoRix.ViewModels;

public partial class EnvioSubcontratoForm : ObservableObject
{
    [ObservableProperty] private bool _abierto;
    [ObservableProperty] private bool _esRecepcion; // false = enviar · true = al volver
    [ObservableProperty] private string _titulo = "";
    [ObservableProperty] private string _subtitulo = "";
    [ObservableProperty] private string _proveedor = "";
    [ObservableProperty] private string _costoTxt = "";
    [ObservableProperty] private DateTime? _vuelve = DateTime.Today.AddDays(1);
    [ObservableProperty] private string _documento = "";
    [ObservableProperty] private string _observacion = "";
    [ObservableProperty] private string _error = "";
    public List<string> Proveedores { get; private set; } = new();
    public bool EsEnvio => !EsRecepcion;
    public string CostoEtiqueta => EsRecepcion ? "Lo que cobró (neto)" : "Costo acordado (neto)";
    public string BotonTexto => EsRecepcion ? "Recibido: terminar la etapa" : "Enviar";
    private long _ordenId, _etapaId, _envioId;
    private string _etapa = "";

    /// <summary>
    /// EsEnvio and CostoEtiqueta are computed from EsRecepcion, so they need explicit
    /// notifications; BotonTexto is raised by both open methods instead.
    /// </summary>
    partial void OnEsRecepcionChanged(bool value)
    {
        OnPropertyChanged(nameof(EsEnvio));
        OnPropertyChanged(nameof(CostoEtiqueta));
    }

    public void AbrirEnvio(long ordenId, long numero, string cliente, long etapaId, string etapa)
    {
        // _envioId is cleared here; only the reception path reads it.
        _ordenId = ordenId; _etapaId = etapaId; _envioId = 0; _etapa = etapa;
        Proveedores = SubcontratosService.NombresProveedores();
        OnPropertyChanged(nameof(Proveedores));
        // The suggestion pre-fills supplier, cost and return date; its first item is discarded.
        var (_, prov, costo, vuelve) = SubcontratosService.Sugerencia(etapaId);
        EsRecepcion = false;
        Titulo = $"Enviar «{etapa}» a un proveedor";
        Subtitulo = $"Orden N° {numero} · {cliente}. La etapa queda en curso donde el proveedor (no ocupa la planta) y su costo entra al costo real de la orden.";
        Proveedor = prov;
        // A suggested cost of zero or less leaves the field blank instead of showing "0".
        CostoTxt = costo > 0 ? costo.ToString("0", InvComun.Cl) : "";
        Vuelve = vuelve;
        Documento = ""; Observacion = ""; Error = "";
        OnPropertyChanged(nameof(BotonTexto));
        Abierto = true;
    }

    public void AbrirRecepcion(SubcontratosService.Subcontrato s)
    {
        // Proveedor, Vuelve and Documento keep earlier values here, since only the send path reads
        // them.
        _envioId = s.Id; _ordenId = s.OrdenId; _etapaId = s.EtapaId; _etapa = s.Etapa;
        EsRecepcion = true;
        Titulo = $"Volvió de {s.Proveedor}";
        // Only when Atrasado is true: a commitment dated two days before today yields " (2 día(s)
        // de atraso).".
        var atraso = s.Atrasado(DateTime.Now) ? $" ({(DateTime.Today - s.Comprometido.Date).TotalDays:0} día(s) de atraso)." : ".";
        Subtitulo = $"Orden N° {s.Numero} · {s.Cliente} · {s.Etapa}. Salió el {s.Enviado:dd-MM-yyyy}, comprometida para el {s.Comprometido:dd-MM-yyyy}{atraso} Al recibirla, la etapa queda terminada y la orden sigue su camino.";
        CostoTxt = s.Costo.ToString("0", InvComun.Cl);  // lo ya acordado: confirmar o ajustar
        Observacion = ""; Error = "";
        OnPropertyChanged(nameof(BotonTexto));
        Abierto = true;
    }

    [RelayCommand] public void Cerrar() => Abierto = false;
    /// Avisa a la ficha con el mensaje de lo que se guardó.
    public Action<string>? AlGuardar { get; set; }

    [RelayCommand]
    private void Guardar()
    {
        var msg = Confirmar();
        if (msg == null) return;
        AlGuardar?.Invoke(msg);
    }

    /// Guarda lo que hay. Devuelve el mensaje para avisar, o null si no se guardó.
    public string? Confirmar()
    {
        double costo = 0;
        // A blank cost counts as 0; non-blank text must parse and be at least 0, so "-5" or "abc"
        // sets Error and saves nothing.
        if ((CostoTxt ?? "").Trim() != "" && (!InvComun.LeerNumero(CostoTxt, out costo) || costo < 0))
        { Error = "Revisa el costo: un número mayor o igual a 0."; return null; }

        if (EsRecepcion)
        {
            var merr = SubcontratosService.Recibir(_envioId, costo, Observacion);
            if (merr != null) { Error = merr; return null; }
            Abierto = false;
            // With a cost of 0 the amount is left out of the message.
            return $"«{_etapa}» volvió del proveedor: etapa terminada" + (costo > 0 ? $" (costo ${InvComun.N0(costo)})." : ".");
        }
        else
        {
            // Sending requires a return date; reception never reads Vuelve.
            if (Vuelve is not DateTime dt) { Error = "Elige la fecha en que vuelve."; return null; }
            // The second item of Enviar's result is an error message, or null when the send
            // succeeded.
            var msg = SubcontratosService.Enviar(_ordenId, _etapaId, Proveedor, costo, dt, Documento, Observacion).Item2;
            if (msg != null) { Error = msg; return null; }
            Abierto = false;
            return $"«{_etapa}» enviada a {Proveedor.Trim()}: vuelve el {dt:dd-MM-yyyy}.";
        }
    }
}
