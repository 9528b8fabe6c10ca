/*
 * Drives a subscription screen: loading fills the plan, modules, removal options and renewal link,
 * and each change (resume, cancel, request removal) first opens a confirmation prompt. Preguntar
 * stores the pending action in _alConfirmar and opens the prompt. AceptarConfirmar runs that
 * action and then closes the prompt, while CancelarConfirmar discards it. The actions report
 * through Aplicar, which shows an error or a notice and usually calls Cargar again so Mostrar
 * rebuilds every collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoRix.ViewModels;

/// <summary>Mi suscripción: plan, módulos y vencimiento, con confirmación de cada operación.</summary>
public partial class MiSuscripcionViewModel : ViewModelBase
{
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private bool _hayDatos;
    /// <summary>
    /// An empty string means no error, and HayError follows its length.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayError))] private string _error = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayAviso))] private string _aviso = "";

    // ── Confirmación («¿Seguro?») antes de cada operación ──
    [ObservableProperty] private bool _confirmarAbierto;
    /// <summary>
    /// True while the accepted action runs, and it blocks both a second acceptance and closing the
    /// prompt.
    /// </summary>
    [ObservableProperty] private bool _confirmarTrabajando;
    [ObservableProperty] private string _confirmarTitulo = "";
    [ObservableProperty] private string _confirmarTexto = "";
    [ObservableProperty] private string _confirmarBoton = "";
    /// <summary>Color del botón: <c>verde</c> (reanudar) o <c>rojo</c> (cancelar).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConfirmarVerde)), NotifyPropertyChangedFor(nameof(ConfirmarRojo))]
    private string _confirmarTono = "verde";
    /// <summary>
    /// Set only by Preguntar and cleared after accepting or cancelling; null means there is nothing
    /// to run.
    /// </summary>
    private Func<Task>? _alConfirmar;

    /// <summary>
    /// A tone other than "verde" or "rojo" leaves both flags false.
    /// </summary>
    public bool ConfirmarVerde => ConfirmarTono == "verde";
    public bool ConfirmarRojo => ConfirmarTono == "rojo";

    public bool HayError => Error.Length > 0;
    public bool HayAviso => Aviso.Length > 0;

    /// <summary>
    /// Starts loading without awaiting it, so the constructor returns before the data arrives.
    /// </summary>
    public MiSuscripcionViewModel() : this(true) { }
    /// <param name="cargar">Con <c>false</c> no se cargan los datos al crear el modelo.</param>
    public MiSuscripcionViewModel(bool cargar)
    {
        if (cargar) Cargar();
    }

    public ObservableCollection<SuscripcionRow> Suscripciones { get; } = new();
    public ObservableCollection<ModuloContratadoRow> Modulos { get; } = new();
    /// <summary>Opciones de «¿qué das de baja?»: la licencia o cada módulo contratado.</summary>
    public ObservableCollection<string> OpcionesBaja { get; } = new();

    [ObservableProperty] private string _empresa = "";
    [ObservableProperty] private string _codigo = "";
    [ObservableProperty] private string _planTxt = "";
    [ObservableProperty] private bool _licenciaActiva;
    [ObservableProperty] private bool _compraEnLinea;

    [ObservableProperty] private string _renovarTexto = "";
    [ObservableProperty] private bool _hayRenovar;
    [ObservableProperty] private bool _hayEnlaceCompra;
    /// <summary>
    /// The links stay private; the view only sees whether each one exists.
    /// </summary>
    private string _enlaceRenovar = "";
    private string _enlaceCompra = "";

    [RelayCommand]
    private void PagarMes()
    {
        // With no renewal link loaded, the command does nothing.
        if (_enlaceRenovar.Length > 0) Plataforma.AbrirEnSistema(_enlaceRenovar);
    }

    [RelayCommand]
    private void VerCompra()
    {
        if (_enlaceCompra.Length > 0) Plataforma.AbrirEnSistema(_enlaceCompra);
    }

    /// <summary>🚦 Reanudar o cancelar una suscripción, previa confirmación.</summary>
    public void PedirCancelar(SuscripcionRow s)
    {
        // Resume is checked first, so a row allowing both gets the resume prompt; a row allowing
        // neither opens nothing.
        if (s.PuedeReanudar)
        {
            Preguntar("¿Reanudar tu suscripción?",
                $"«{s.Nombre}» seguirá activa y te avisaremos antes del próximo vencimiento.",
                "Reanudar", "verde", async () =>
                {
                    // This runs only if the user accepts the prompt.
                    var error = await SuscripcionService.Reanudar(s.Item.Id);
                    await Aplicar(error, "Listo, tu suscripción sigue activa.");
                });
        }
        else if (s.PuedeCancelar)
        {
            Preguntar("¿Cancelar tu suscripción?",
                $"«{s.Nombre}»: la sigues usando hasta el {s.Item.PagadoHasta} y no se te vuelve a cobrar. Sin multa ni permanencia. Puedes reanudarla mientras esté vigente.",
                "Cancelar suscripción", "rojo", async () =>
                {
                    var error = await SuscripcionService.Cancelar(s.Item.Id);
                    await Aplicar(error, "Listo, cancelaste tu suscripción. Te enviamos la confirmación por correo.");
                });
        }
    }

    [ObservableProperty] private string? _bajaSel;
    [ObservableProperty] private string _bajaMotivo = "";

    /// <summary>La opción que representa la licencia entera.</summary>
    private const string LicenciaCompleta = "La licencia completa";

    /// <summary>
    /// 🚦 Pide la baja de un módulo o de la licencia completa. No recarga: la baja se confirma después.
    /// </summary>
    [RelayCommand]
    private void PedirBaja()
    {
        // Returns when nothing is selected.
        if (string.IsNullOrEmpty(BajaSel)) return;
        var sel = BajaSel;
        // Selecting "La licencia completa" gives "licencia"; a module name gives the Clave of the
        // first module with that name; an unknown name gives "", and the method returns.
        var clave = sel == LicenciaCompleta
            ? "licencia"
            : Modulos.FirstOrDefault(m => m.Nombre == sel)?.Clave ?? "";
        if (clave.Length == 0) return;
        Preguntar("¿Pedir la baja?",
            $"Le avisaremos a Evrera que quieres dar de baja {(clave == "licencia" ? "tu licencia completa" : $"el módulo «{sel}»")}. Te contactaremos para confirmarla; no se te volverá a cobrar desde el próximo período.",
            "Pedir la baja", "rojo", async () =>
            {
                // The reason is read and trimmed when the user accepts, not when the prompt opens.
                var error = await SuscripcionService.PedirBaja(clave, BajaMotivo.Trim());
                // There is no reload, because the removal only takes effect once it is confirmed
                // later.
                await Aplicar(error, "Listo, recibimos tu pedido de baja. Te contactaremos para confirmarla.", recargar: false);
                // The reason is cleared only on success, since Aplicar empties Error in that case.
                if (Error.Length == 0) BajaMotivo = "";
            });
    }

    /// <summary>Muestra un resultado de una operación: aviso o error. Recarga si la operación sí cambió.</summary>
    private async Task Aplicar(string? error, string ok, bool recargar = true)
    {
        // A non-null error counts as failure; an empty error string leaves neither an error nor a
        // notice visible.
        if (error != null) { Error = error; Aviso = ""; return; }
        Error = ""; Aviso = ok;
        if (recargar) await Cargar();
    }

    [RelayCommand]
    public async Task Cargar()
    {
        // Re-entry guard: a call made during a load, including one from Aplicar, returns without
        // reloading.
        if (Cargando) return;
        Cargando = true; Error = "";
        try
        {
            var (d, err) = await SuscripcionService.Ver();
            // On failure the previous rows are kept, but HayDatos hides them.
            if (d == null) { Error = err ?? "No se pudo cargar tu suscripción."; HayDatos = false; return; }
            Mostrar(d);
        }
        finally { Cargando = false; }
    }

    /// <summary>Vuelca los datos en las colecciones para la vista.</summary>
    public void Mostrar(SuscripcionService.Datos d)
    {
        Empresa = d.Empresa;
        Codigo = d.Codigo;
        // Any plan value other than "suscripcion" is shown as a one-time licence.
        PlanTxt = d.Plan == "suscripcion" ? "Licencia por suscripción" : "Licencia de pago único";
        LicenciaActiva = d.Estado == "activa";
        CompraEnLinea = d.CompraEnLinea;

        Suscripciones.Clear();
        foreach (var item in d.Suscripciones) Suscripciones.Add(new SuscripcionRow { Item = item });

        // Nombres de las suscripciones mensuales: los módulos que ya tienen una no se ofrecen para la baja.
        var enLinea = d.Suscripciones.Where(x => x.Tipo == "mensual").Select(x => x.Nombre).ToList();

        Modulos.Clear();
        foreach (var m in d.Modulos) Modulos.Add(new ModuloContratadoRow { Clave = m.Clave, Nombre = m.Nombre, Activo = m.Activo });

        // Opciones de baja: los módulos activos sin suscripción mensual propia y, al final, la licencia completa.
        OpcionesBaja.Clear();
        // The match is a case-insensitive substring, so a monthly subscription named "Inventario
        // Plus" also hides a module named "Inventario".
        foreach (var m in d.Modulos.Where(m => m.Activo && !enLinea.Any(n => n.Contains(m.Nombre, StringComparison.OrdinalIgnoreCase))))
            OpcionesBaja.Add(m.Nombre);
        // Added last and always present, so the list is never empty and the next line never sets a
        // null selection.
        OpcionesBaja.Add(LicenciaCompleta);
        BajaSel = OpcionesBaja.FirstOrDefault();

        // Only the first renewal entry is used for the button and its amount.
        var r = d.Renovar.FirstOrDefault();
        HayRenovar = r != null;
        _enlaceRenovar = r?.Enlace ?? "";
        RenovarTexto = r != null ? "Pagar el mes siguiente · " + TiendaService.Pesos(r.Monto) : "";
        // Only the first purchase link is kept.
        _enlaceCompra = d.Enlaces.FirstOrDefault() ?? "";
        HayEnlaceCompra = _enlaceCompra.Length > 0;

        HayDatos = true;
    }

    /// <summary>Abre la confirmación con su texto y la acción a ejecutar si se acepta.</summary>
    private void Preguntar(string titulo, string texto, string boton, string tono, Func<Task> accion)
    {
        ConfirmarTitulo = titulo;
        ConfirmarTexto = texto;
        ConfirmarBoton = boton;
        ConfirmarTono = tono;
        _alConfirmar = accion;
        ConfirmarAbierto = true;
    }

    [RelayCommand]
    private async Task AceptarConfirmar()
    {
        // Ignores the press if there is no pending action or one is already running.
        if (_alConfirmar == null || ConfirmarTrabajando) return;
        ConfirmarTrabajando = true;
        try
        {
            await _alConfirmar();
        }
        finally
        {
            // The prompt closes even if the action throws, and the exception still propagates to
            // the caller.
            ConfirmarTrabajando = false;
            ConfirmarAbierto = false;
            _alConfirmar = null;
        }
    }

    [RelayCommand]
    public void CancelarConfirmar()
    {
        // The prompt cannot be dismissed while the action is running.
        if (ConfirmarTrabajando) return;
        ConfirmarAbierto = false;
        _alConfirmar = null;
    }
}
