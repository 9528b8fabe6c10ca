/*
 * View model for the plant tablet panel, mirroring the static TabletPlanta service. Cargar reads
 * the computer's addresses and keeps the chosen address, or falls back to the first one.
 * ArmarEnlace then rebuilds the link and the http address, and raises notices for the properties
 * that read TabletPlanta directly. Switching, choosing an address, changing the key and refreshing
 * all pass through ArmarEnlace, so the QR stays in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Controles y enlace de la tablet de planta.</summary>
public partial class TabletPlantaViewModel : ViewModelBase
{
    [ObservableProperty] private bool _activa;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _enlace = "";
    [ObservableProperty] private string _direccion = "";

    /// <summary>Las direcciones por las que se puede entrar: varias si el computador tiene varias tarjetas.</summary>
    public List<string> Direcciones { get; private set; } = new();

    [ObservableProperty] private string? _direccionElegida;

    public TabletPlantaViewModel()
    {
        // Sets the backing field instead of Activa, so OnActivaChanged does not run and Encender
        // is not called just because the panel opened.
        _activa = TabletPlanta.Activa;   // encendida, sigue encendida al abrir el panel
        Cargar();
    }

    public bool HayVarias => Direcciones.Count > 1;
    public bool SinRed => Direcciones.Count == 0;

    public string TextoIpFija
        => DireccionElegida is { } d
            ? $"En el router, reserva para este computador la dirección {d} («reserva DHCP» o «IP fija»). Si el router se la cambia, el código deja de servir y hay que escanearlo otra vez en cada dispositivo."
            : "En el router, reserva una dirección fija para este computador («reserva DHCP» o «IP fija»): si se la cambia, hay que escanear el código otra vez en cada dispositivo.";

    public bool Atendiendo => TabletPlanta.Atendiendo;
    /// <summary>
    /// An empty address list leaves Enlace empty, so the QR hides even while the server is on.
    /// </summary>
    public bool VerQr => Activa && Atendiendo && Enlace.Length > 0;

    public string EstadoServidor
    {
        get
        {
            if (!Activa) return "Apagada: los dispositivos no pueden entrar.";
            if (!Atendiendo) return TabletPlanta.ErrorAlAbrir is { } e ? e : "No se pudo abrir.";
            return $"Atendiendo dispositivos en el puerto {TabletPlanta.Puerto}.";
        }
    }

    private void Cargar()
    {
        // Direcciones is a plain property, so its change notices and those of HayVarias and SinRed
        // are raised by hand.
        Direcciones = TabletPlanta.Direcciones();
        OnPropertyChanged(nameof(Direcciones));
        OnPropertyChanged(nameof(HayVarias));
        OnPropertyChanged(nameof(SinRed));
        // With ["a","b"] and "b" chosen, "b" is kept. If the chosen address disappeared, "a" is
        // chosen. An empty list gives null and empty links.
        if (DireccionElegida is null || !Direcciones.Contains(DireccionElegida))
            DireccionElegida = Direcciones.FirstOrDefault();
        // Called explicitly because assigning the same value to DireccionElegida does not trigger
        // OnDireccionElegidaChanged.
        ArmarEnlace();
    }

    private void ArmarEnlace()
    {
        Enlace = DireccionElegida is { } d ? TabletPlanta.Enlace(d) : "";
        Direccion = DireccionElegida is { } da ? $"http://{da}:{TabletPlanta.Puerto}" : "";
        OnPropertyChanged(nameof(Atendiendo));
        OnPropertyChanged(nameof(VerQr));
        OnPropertyChanged(nameof(EstadoServidor));
    }

    partial void OnActivaChanged(bool value)
    {
        // A non-null return is the failure message shown as an error.
        var error = TabletPlanta.Encender(value);
        if (error != null)
        {
            Estado = error;
            EstadoEsError = true;
        }
        else
        {
            Estado = value ? "Listo: escanea el código con la cámara del dispositivo." : "Los dispositivos de la planta quedaron apagados en este computador.";
            EstadoEsError = false;
        }
        // Reloads so that the QR and the server status reflect the switch.
        Cargar();
    }

    partial void OnDireccionElegidaChanged(string? value)
    {
        ArmarEnlace();
        OnPropertyChanged(nameof(TextoIpFija));
    }

    [RelayCommand]
    private void CambiarClave()
    {
        TabletPlanta.CambiarClave();
        ArmarEnlace();
        Estado = "Clave cambiada: los dispositivos que estaban enlazados tienen que escanear el código otra vez.";
        EstadoEsError = false;
    }

    [RelayCommand]
    private void Actualizar()
    {
        Cargar();
        Estado = "";
    }
}
