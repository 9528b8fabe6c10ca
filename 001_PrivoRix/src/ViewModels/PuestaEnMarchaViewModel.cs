using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Puesta en marcha: la primera vez que el administrador entra en el escritorio, antes de
/// trabajar, se ponen los datos de la empresa (salen en el voucher y en los documentos). Queda
/// pendiente mientras la empresa siga con el nombre de instalación («Mi Empresa») y nadie la haya
/// completado; «Más tarde» la deja para el próximo ingreso.
/// </summary>
public partial class PuestaEnMarchaViewModel : ViewModelBase
{
    /// <summary>Preferencia que marca la puesta en marcha como hecha.</summary>
    private const string ClaveLista = "puesta_en_marcha_lista";

    private readonly long _empresaId;

    /// <summary>Al cerrar el asistente (guardado, «Más tarde» o ir al SII).</summary>
    public Action? AlCerrar { get; set; }

    /// <summary>Lleva a «Configuración SII».</summary>
    public Action? AbrirSii { get; set; }

    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private string _rut = "";
    [ObservableProperty] private string _giro = "";
    [ObservableProperty] private string _direccion = "";
    [ObservableProperty] private string _fono = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _error = "";

    /// <summary>¿Falta la puesta en marcha? Sí mientras la empresa tenga el nombre de
    /// instalación (o ninguno) y no se haya completado.</summary>
    public static bool Pendiente
    {
        get
        {
            try
            {
                if (Prefs.GetTexto(ClaveLista, "") == "1") return false;
                using var cn = Db.Open();
                var fila = Db.Query(cn, "SELECT nombre FROM config_empresa WHERE borrado = 0 ORDER BY id LIMIT 1").FirstOrDefault();
                string nombre = (Convert.ToString(fila?["nombre"]) ?? "").Trim();
                return nombre.Length == 0 || nombre.Equals("Mi Empresa", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) { Bitacora.Escribir("PuestaEnMarchaViewModel.Pendiente", ex); return false; }
        }
    }

    public PuestaEnMarchaViewModel()
    {
        try
        {
            using var cn = Db.Open();
            var fila = Db.Query(cn, "SELECT id, nombre, rut, giro, direccion, fono, email FROM config_empresa WHERE borrado = 0 ORDER BY id LIMIT 1").FirstOrDefault();
            if (fila == null) return;
            _empresaId = Convert.ToInt64(fila["id"]);
            string nombre = (Convert.ToString(fila["nombre"]) ?? "").Trim();
            // El nombre de instalación no se ofrece como propio.
            Nombre = nombre.Equals("Mi Empresa", StringComparison.OrdinalIgnoreCase) ? "" : nombre;
            Rut = Convert.ToString(fila["rut"]) ?? "";
            Giro = Convert.ToString(fila["giro"]) ?? "";
            Direccion = Convert.ToString(fila["direccion"]) ?? "";
            Fono = Convert.ToString(fila["fono"]) ?? "";
            Email = Convert.ToString(fila["email"]) ?? "";
        }
        catch (Exception ex) { Bitacora.Escribir("PuestaEnMarchaViewModel", ex); }
    }

    [RelayCommand]
    private void Guardar()
    {
        Error = "";
        string nombre = Nombre.Trim();
        if (nombre.Length == 0 || nombre.Equals("Mi Empresa", StringComparison.OrdinalIgnoreCase))
        {
            Error = "Escribe el nombre de tu empresa.";
            return;
        }
        // El RUT es opcional aquí; si se escribe, debe ser válido.
        if (Rut.Trim().Length > 0 && !OrdenTrabajoService.RutValido(Rut.Trim()))
        {
            Error = "El RUT no es válido.";
            return;
        }
        try
        {
            using var cn = Db.Open();
            var valores = new (string, object?)[]
            {
                ("$n", nombre), ("$r", Rut.Trim()), ("$g", Giro.Trim()), ("$d", Direccion.Trim()),
                ("$f", Fono.Trim()), ("$e", Email.Trim()), ("$id", _empresaId),
            };
            // Sin fila de empresa (base recién vaciada) se crea la primera.
            if (_empresaId > 0)
                Db.Execute(cn, "UPDATE config_empresa SET nombre = $n, rut = $r, giro = $g, direccion = $d, fono = $f, email = $e WHERE id = $id", valores);
            else
                Db.Execute(cn, "INSERT INTO config_empresa (nombre, rut, giro, direccion, fono, email) VALUES ($n, $r, $g, $d, $f, $e)", valores[..6]);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("PuestaEnMarchaViewModel.Guardar", ex);
            Error = "No se pudo guardar: " + ex.Message;
            return;
        }
        Prefs.SetTexto(ClaveLista, "1");
        AlCerrar?.Invoke();
    }

    [RelayCommand]
    private void Despues() => AlCerrar?.Invoke();

    [RelayCommand]
    private void ConfigurarSii()
    {
        AlCerrar?.Invoke();
        AbrirSii?.Invoke();
    }
}
