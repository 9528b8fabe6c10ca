using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pantalla de activación de Gescom: sin una licencia válida en este equipo no se pasa de aquí.
/// Se activa con el código de instalación (8 letras y números) o, en el flujo antiguo, con el
/// código de empresa y el serial. Con un <c>preconfiguracion.json</c> junto a la base, la
/// activación arranca sola (<see cref="PrepararAsync"/>). Solo se avisa el éxito
/// (<see cref="OnSuccess"/>) cuando <see cref="Licencia.Verificar"/> dice que la licencia vale.
/// </summary>
public partial class ActivacionViewModel : ViewModelBase
{
    private readonly string _motivo;

    /// <summary>Lo que sigue cuando la licencia quedó activa (el ingreso).</summary>
    public Action? OnSuccess { get; set; }

    [ObservableProperty] private string _installCode = "";
    [ObservableProperty] private string _companyCode = "";
    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private string _error = "";

    /// <summary>Qué se está haciendo (se muestra con la barra mientras dura).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private string _status = "";

    /// <summary>La activación está en curso: los botones quedan quietos.</summary>
    [ObservableProperty] private bool _isInstalling;

    /// <summary>Con código de empresa y serial (flujo antiguo) en vez del código de instalación.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInstallCode), nameof(SalirTexto))]
    private bool _showSerial;

    public ActivacionViewModel(string motivo)
    {
        _motivo = motivo ?? "";
    }

    public bool ShowInstallCode => !ShowSerial;

    /// <summary>Hay algo que contar sobre la activación en curso.</summary>
    public bool IsBusy => Status.Length > 0;

    /// <summary>El enlace de abajo sale de la forma de activar que se está viendo y pasa a la otra.</summary>
    public string SalirTexto => ShowSerial
        ? "Activar con el código de instalación"
        : "Tengo código de empresa y serial";

    /// <summary>Por qué se pide activar (según lo que encontró <see cref="Licencia.Verificar"/>).</summary>
    public string ActivarTexto => _motivo switch
    {
        "otro-equipo" => "La licencia guardada es de otro equipo. Actívala de nuevo en este con tu código.",
        "firma-invalida" or "ilegible" => "El archivo de la licencia está dañado. Vuelve a activar con tu código.",
        "preconfig" => "Preparando este equipo con la configuración que recibiste.",
        _ => "Escribe el código de instalación que te dimos para activar Gescom en este equipo.",
    };

    [RelayCommand]
    private void Salir()
    {
        Error = "";
        ShowSerial = !ShowSerial;
    }

    [RelayCommand]
    private async Task Activar()
    {
        if (IsInstalling) return;
        Error = "";
        // Lo vacío se contesta aquí mismo, sin ir al servidor.
        if (ShowSerial)
        {
            if (CompanyCode.Trim().Length == 0) { Error = "Escribe el código de empresa."; return; }
            if (LicenseKey.Trim().Length == 0) { Error = "Escribe el serial."; return; }
        }
        else if (InstallCode.Trim().Length == 0)
        {
            Error = "Escribe el código de instalación.";
            return;
        }

        IsInstalling = true;
        Status = "Activando la licencia de Gescom en este equipo…";
        try
        {
            string? error;
            if (ShowSerial)
                error = await Licencia.Activar(CompanyCode, LicenseKey);
            else
            {
                var (inst, err) = await Licencia.ActivarConCodigo(InstallCode);
                error = err;
                // La conexión a la nube de la empresa queda encargada y sigue en segundo plano.
                if (inst != null && inst.EmpresaNube.Length > 0)
                {
                    NubePendiente.Encargar(inst.EmpresaNube, inst.InstalarPuenteSii);
                    NubePendiente.Iniciar();
                }
            }
            Terminar(error);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ActivacionViewModel.Activar", ex);
            Terminar("Error al activar: " + ex.Message);
        }
    }

    /// <summary>Activación automática con la preconfiguración: si la licencia no queda activa,
    /// se muestran el código de empresa y el serial leídos para corregirlos y reintentar.</summary>
    public async Task PrepararAsync()
    {
        var datos = Preconfiguracion.Leer();
        if (datos == null) return;
        IsInstalling = true;
        Status = "Preparando este equipo…";
        string? error;
        try { error = await Preconfiguracion.AplicarAsync(t => Status = t); }
        catch (Exception ex)
        {
            Bitacora.Escribir("ActivacionViewModel.PrepararAsync", ex);
            error = "No se pudo aplicar la preconfiguración: " + ex.Message;
        }
        if (NubePendiente.Hay) NubePendiente.Iniciar();
        if (datos.LicenciaCodigo.Length > 0)
        {
            CompanyCode = datos.LicenciaCodigo;
            LicenseKey = datos.LicenciaSerial;
            ShowSerial = true;
        }
        Terminar(error);
    }

    private void Terminar(string? error)
    {
        IsInstalling = false;
        Status = "";
        // El paso al ingreso depende solo del archivo de licencia verificado.
        if (error == null && Licencia.Verificar().Valida)
        {
            OnSuccess?.Invoke();
            return;
        }
        Error = error ?? "Falta activar la licencia de este equipo.";
    }
}
