using System;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

using static PrivoRix.ViewModels.InvComun;

namespace PrivoRix.ViewModels;

/// <summary>
/// Módulo de Control de Obras. Lista de obras → ficha con
/// pestañas (Presupuesto / Avance / Estados de pago / Gastos / Resumen).
/// </summary>
public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    [ObservableProperty] private bool _confirmarAbierto;
    private Func<string?>? _accionConfirmar;

    /// <summary>
    /// Only stores the request and opens the dialog; the action runs later, in AceptarConfirmar.
    /// Only one request is kept, so a second call before accepting replaces the title, text,
    /// success message and action of the first.
    /// </summary>
    private void Confirmar(string titulo, string texto, string ok, Func<string?> accion)
    {
        ConfirmarTitulo = titulo;
        ConfirmarTexto = texto;
        _okConfirmar = ok;
        _accionConfirmar = accion;
        ConfirmarAbierto = true;
    }

    [RelayCommand]
    private void CancelarConfirmar()
    {
        ConfirmarAbierto = false;
    }

    /// <summary>
    /// The dialog is closed before the action runs. A null result means success: the open ficha is
    /// reloaded and the stored success text is shown. Any other result is shown as an error. If the
    /// ficha is closed, the list is reloaded whatever the outcome. When an obra is deleted, its
    /// action sets FichaAbierta to false first, so the list branch handles the result.
    /// </summary>
    [RelayCommand]
    private void AceptarConfirmar()
    {
        ConfirmarAbierto = false;
        var msg = _accionConfirmar?.Invoke();
        if (FichaAbierta)
        {
            if (msg == null) RecargarFicha();
            AvisoFicha(msg ?? _okConfirmar, msg != null);
        }
        else
        {
            Cargar();
            Aviso(msg ?? _okConfirmar, msg != null);
        }
    }

    public void PedirEliminarPartida(PartidaRow p)
    {
        if (!PuedeEditar) return;
        Confirmar("Eliminar partida",
            $"¿Eliminar «{p.P.Item} {p.P.Descripcion}» del presupuesto? Se va con su análisis de precio.",
            "Partida eliminada.",
            () => ObrasService.EliminarPartida(p.P.Id));
    }

    public void PedirQuitarAvance(AvanceRow a)
    {
        if (!PuedeEditar) return;
        Confirmar("Quitar avance",
            $"¿Quitar el avance del {a.Fecha} ({a.CantidadTxt}) de «{a.Partida}»?",
            "Avance quitado.",
            () => ObrasService.QuitarAvance(a.A.Id));
    }

    public void PedirQuitarGasto(GastoRow g)
    {
        if (!PuedeEditar) return;
        // A gasto with a Cantidad is treated as a material shipment. Both the question and the
        // success text then say that the material goes back to the bodega instead of naming an
        // amount.
        Confirmar("Quitar gasto",
            g.G.Cantidad != null
                ? $"¿Quitar el envío «{g.G.Descripcion}»? El material vuelve al stock de la bodega."
                : $"¿Quitar el gasto «{g.G.Descripcion}» por {g.MontoTxt}?",
            g.G.Cantidad != null ? "Envío quitado: el material volvió a la bodega." : "Gasto quitado.",
            () => ObrasService.QuitarGasto(g.G.Id));
    }

    public void PedirQuitarNota(NotaRow n)
    {
        if (!PuedeEditar) return;
        // The suffix depends on the photo count. One photo gives the singular sentence, two or
        // more give the plural, and none adds nothing. The action always returns null, so it
        // always counts as success.
        Confirmar("Quitar nota",
            $"¿Quitar la nota del {n.Fecha} del libro de obra?" +
                (n.Fotos.Count == 1 ? " Su imagen también se va." :
                 n.Fotos.Count > 1 ? " Sus imágenes también se van." : ""),
            "Nota quitada.",
            () => { ObrasService.QuitarNota(n.N.Id); return null; });
    }

    [RelayCommand]
    private void PedirEliminarObra()
    {
        if (Obra == null || !PuedeEditar) return;
        // The obra is copied into a local before the lambda captures it. Confirming therefore
        // deletes the obra shown when the request was made, even if Obra changes while the dialog
        // is open.
        var o = Obra;
        Confirmar("Eliminar obra",
            $"¿Eliminar la obra {o.Codigo} «{o.Nombre}» con todo su presupuesto? " +
            "Solo se puede si aún no tiene avance, estados de pago ni gastos (si los tiene, cámbiala a «Anulada»).",
            "Obra " + o.Codigo + " eliminada.",
            () =>
            {
                var err = ObrasService.EliminarObra(o.Id);
                if (err == null) FichaAbierta = false;
                return err;
            });
    }

    /// <summary>
    /// Only the partida list is reloaded after the move, not the whole ficha. PuedeEditar is the
    /// only check before the service call.
    /// </summary>
    public void MoverPartida(PartidaRow p, int dir)
    {
        if (!PuedeEditar) return;
        ObrasService.MoverPartida(p.P.Id, dir);
        CargarPartidas();
    }

    // ===== Corrección de avance =================================

    [ObservableProperty] private bool _edAvAbierto;
    [ObservableProperty] private DateTime? _edAvFecha;
    [ObservableProperty] private double _edAvValor;
    /// <summary>
    /// _edAvOtros is the quantity that the partida's other avances have recorded. _edAvTotal is the
    /// partida's full quantity. Both are set in EditarAvance and bound the correction.
    /// </summary>
    private double _edAvOtros, _edAvTotal;   // registrado por los demás avances de la partida / cantidad de la partida
    private bool _edAvSinc;
    [ObservableProperty] private double _edAvPiso;
    private long _edAvId;

    public void EditarAvance(AvanceRow a)
    {
        if (!PuedeEditar) return;
        _edAvId = a.A.Id;
        EdAvTitulo = "Corregir avance · " + a.Partida;
        // Bordes: los demás avances de la partida y su cantidad total; el
        // techo es lo que aún cabe sin contar el avance a corregir.
        var p = Partidas.FirstOrDefault(x => x.P.Id == a.A.PartidaId)?.P;
        _edAvUnidad = a.A.Unidad;
        // If the partida isn't in Partidas, the total falls back to this avance's quantity, with 1
        // as the minimum.
        _edAvTotal  = p?.Cantidad ?? Math.Max(a.A.Cantidad, 1);
        // Example: partida Avanzado 10, this avance 3, so otros is 7. Without the partida,
        // Avanzado falls back to this avance's own quantity, so otros is 0.
        _edAvOtros  = Math.Max(0, (p?.Avanzado ?? a.A.Cantidad) - a.A.Cantidad);
        _edAvSinc = true;
        // The ceiling is the room left beside the other avances, but never below the quantity
        // being corrected. Example: total 12, otros 7, cantidad 3 gives max(5, 3) = 5. With total
        // 12, otros 10, cantidad 3 it gives max(2, 3) = 3.
        EdAvMax  = Math.Max(Math.Round(_edAvTotal - _edAvOtros, 4), Math.Max(a.A.Cantidad, 0.0001));
        EdAvPaso = PasoAvance(_edAvTotal);
        // Piso de corrección: lo ya cobrado de la partida, descontados los
        // demás avances.
        EdAvPiso = Math.Min(Math.Max(0, Math.Round(
            ObrasService.CobradoPartida(a.A.PartidaId) - _edAvOtros, 4)), Math.Max(a.A.Cantidad, 0));
        // _edAvSinc is true only while the ceiling, step and floor above are assigned. The floor
        // is what has been billed minus otros, kept between 0 and the current quantity. Example:
        // billed 9, otros 7, cantidad 3 gives min(max(0, 2), 3) = 2.
        _edAvSinc = false;
        EdAvFecha = a.A.Fecha;
        EdAvCantidadTxt = a.A.Cantidad.ToString("0.####", Cl);
        EdAvObs = a.A.Observaciones;
        EdAvError = "";
        // The EdAvValor change hook is called by hand. Assigning an unchanged value doesn't raise
        // it, and its state must match the freshly loaded avance.
        OnEdAvValorChanged(EdAvValor);
        EdAvAbierto = true;
    }

    [RelayCommand] private void CerrarEdAv() => EdAvAbierto = false;
    [RelayCommand]
    private void GuardarEdAv()
    {
        // A bad number keeps the dialog open with the message, and nothing is sent to the service.
        if (!LeerNumero(EdAvCantidadTxt, out var v))
        { EdAvError = "La cantidad debe ser un número."; return; }
        // A missing date is saved as today. The service returns an error text, or null on success.
        // Only success closes the dialog and reloads the ficha.
        var err = ObrasService.EditarAvance(_edAvId, EdAvFecha ?? DateTime.Today, v, EdAvObs);
        if (err != null) { EdAvError = err; return; }
        EdAvAbierto = false;
        RecargarFicha();
        AvisoFicha("Avance corregido.");
    }

    // Gasto / envío desde la ficha.
    [ObservableProperty] private bool _edGaAbierto;
    [ObservableProperty] private bool _edGaEsEnvio;
    /// <summary>
    /// The amount can only be edited for a plain gasto, not for a shipment.
    /// </summary>
    public bool EdGaEditaMonto => !EdGaEsEnvio;
    [ObservableProperty] private DateTime? _edGaFecha;
    [ObservableProperty] private ComboItem? _edGaPartida;
    private long _edGaId;

    // Nota del libro de obra.
    [ObservableProperty] private bool _edNoAbierto;
    [ObservableProperty] private DateTime? _edNoFecha;
    private long _edNoId;

    private readonly Action<string> _irA;

    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _seMideEnTerreno;

    // Datos de la obra.
    [ObservableProperty] private bool _datosAbierto;
    [ObservableProperty] private ComboItem? _dCliente;
    [ObservableProperty] private DateTime? _dInicio;
    [ObservableProperty] private DateTime? _dTermino;
    private long? _datosId;

    // Ficha.
    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private ObrasService.Obra? _obra;
    [ObservableProperty] private int _pestania;
    [ObservableProperty] private bool _fichaEstadoEsError;
    /// <summary>
    /// _cargandoFicha marks a ficha load in progress.
    /// </summary>
    private bool _cargandoFicha;

    // Registro de avance.
    [ObservableProperty] private ComboItem? _avPartida;
    [ObservableProperty] private double _avValor;
    [ObservableProperty] private double _avAcumulado;
    [ObservableProperty] private bool _avHayCambio;
    [ObservableProperty] private double _avPiso;
    /// <summary>
    /// _avPidioBajar and _avSinc are state flags for avance registration, next to the value,
    /// accumulated amount and floor above.
    /// </summary>
    private bool _avPidioBajar;
    private bool _avSinc;

    // ── Estados de pago ───────────────────────────────

    [ObservableProperty] private bool _epAbierto;
    [ObservableProperty] private bool _epHayMonto;
    [ObservableProperty] private bool _epAccionAbierta;

    /// <summary>
    /// EpAccionEtiqueta is derived from this flag, so bindings refresh it whenever the flag
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EpAccionEtiqueta))]
    private bool _epAccionEsAnular;
    private EstadoPagoRow? _epAccion;

    [ObservableProperty] private bool _factAbierto;
    [ObservableProperty] private bool _factPideTurno;
    private EstadoPagoRow? _factEp;
    [ObservableProperty] private bool _epSiiPendiente;
    [ObservableProperty] private bool _epSiiEsError;
    private long _epSiiId;
    private double _epSiiTotal;
    /// <summary>
    /// The polling timer is kept in a field, together with the id and total of the estado de pago
    /// it belongs to.
    /// </summary>
    private DispatcherTimer? _epSiiSondeo;
    private bool _epSiiSondeando;

    [ObservableProperty] private ComboItem? _gPartida;
    [ObservableProperty] private SugerenciaMov? _materialEnvio;

    // Libro de obra.
    public const string TodosLosTipos = "Todos";
    [ObservableProperty] private DateTime? _lbDesde;
    [ObservableProperty] private DateTime? _lbHasta;
    [ObservableProperty] private bool _lbVacio;
    private bool _lbCargando;
    private long _lbObraId;
    /// <summary>
    /// _lbObraId and _tandaMinis are kept with _lbCargando as state for loading the libro de obra.
    /// </summary>
    private int _tandaMinis;

    [ObservableProperty] private bool _epFichaAbierta;
    [ObservableProperty] private EstadoPagoRow? _epFicha;
    [ObservableProperty] private bool _epCambioAbierto;

    // Mapa.
    [ObservableProperty] private EncuadreMapa _gEncuadre;
    [ObservableProperty] private bool _gSatelite;
    [ObservableProperty] private bool _gBuscando;
    private bool _gSinc;

    [ObservableProperty] private bool _clienteAbierto;
    [ObservableProperty] private bool _matDirectoAbierto;
    [ObservableProperty] private bool _matHistAbierto;
    [ObservableProperty] private bool _devAbierto;
    private MaterialObraRow? _devMaterial;

    // Resumen.
    [ObservableProperty] private double _rAvanceValor;
    [ObservableProperty] private double _rPlazoValor;
    /// <summary>
    /// _ganttBase is the Gantt data kept for the Resumen tab.
    /// </summary>
    private GanttDatos _ganttBase;
    [ObservableProperty] private bool _hayConflictosRuta;

    // Partida.
    [ObservableProperty] private bool _partidaAbierta;
    [ObservableProperty] private DateTime? _pInicio;
    [ObservableProperty] private DateTime? _pFin;
    [ObservableProperty] private bool _pAdicional;
    /// <summary>
    /// _partidaId is nullable, like _datosId for the obra data.
    /// </summary>
    private long? _partidaId;
}
