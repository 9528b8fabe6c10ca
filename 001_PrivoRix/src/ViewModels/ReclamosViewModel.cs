using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un reclamo "al toque": no hay preguntas al cliente, se anota lo mínimo y se pasa a lo
/// importante — ¿de qué lote viene? y ¿qué le pasó a ese cliente? Las disciplinas D1..D8
/// corren solas a medida que se van llenando los campos.
/// </summary>
public partial class ReclamosViewModel : ViewModelBase
{
    public ObservableCollection<ReclamoRow> Reclamos { get; } = new();

    [ObservableProperty] private bool _soloAbiertos = true;
    // Indicadores que responden en el primer segundo: si son muchos los abiertos y cuántos
    // siguen sin contención sobre la mesa (D3 = parar el golpe), y qué tan bien se cierran.
    [ObservableProperty] private string _kpiAbiertos = "0";
    [ObservableProperty] private string _kpiSinContencion = "0";
    [ObservableProperty] private string _kpiCierre = "—";
    [ObservableProperty] private string _kpiProcede = "—";
    [ObservableProperty] private string _kpiCosto = "$0";
    [ObservableProperty] private Grafico? _grafico;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    partial void OnSoloAbiertosChanged(bool value) => Buscar();

    public ReclamosViewModel()
    {
        using (var c = Db.Open())
        {
            // The lists are loaded once, when the view model is built. Clients without a business
            // name are left out, and the lists are capped at 8000 clients and at the latest 3000
            // product lots.
            Clientes = Db.Query(c, "SELECT id, razon_social FROM clientes WHERE IFNULL(razon_social,'') <> '' ORDER BY razon_social LIMIT 8000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["razon_social"]) ?? "")).ToList();
            Lotes = Db.Query(c, @"SELECT l.id, l.codigo || ' · ' || IFNULL(p.nombre,'') AS n FROM fabrica_lotes l LEFT JOIN productos p ON p.id = l.producto_id
                                        WHERE l.tipo = 'PRODUCTO' ORDER BY l.fecha DESC, l.id DESC LIMIT 3000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["n"]) ?? "")).ToList();
        }
        Buscar();
    }

    public List<ComboItem> Clientes { get; }
    public List<ComboItem> Lotes { get; }

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    /// <summary>Registrar reclamos va con el permiso de la planta (o el de configurarla).</summary>
    public bool PuedeEditar =>
        PrivoRix.Services.Session.HasPerm("fab_planta") || PrivoRix.Services.Session.HasPerm("fab_config");

    // ---------------- Ficha ----------------

    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private int _fichaPestania;
    [ObservableProperty] private string _fichaTitulo = "";
    [ObservableProperty] private string _fichaError = "";

    private long? _id;
    public bool Existe => _id.HasValue;
    [ObservableProperty] private bool _estaAbierto = true;

    // Pestaña 1 · Datos (lo justo para registrar y reaccionar).
    [ObservableProperty] private DateTime? _fFecha;
    [ObservableProperty] private string _fCliente = "";
    [ObservableProperty] private ComboItem? _fLote;
    [ObservableProperty] private string _fCantidadTxt = "";
    [ObservableProperty] private string _fGravedad = "MEDIA";
    [ObservableProperty] private string _fDescripcion = "";
    [ObservableProperty] private int _fProcede;
    public IReadOnlyList<string> GravedadesTxt { get; } = new[] { "BAJA", "MEDIA", "ALTA" };
    /// <summary>0 todavía no se sabe · 1 procede (es un problema nuestro) · 2 no procede.</summary>
    public IReadOnlyList<string> ProcedeTxt { get; } = new[] { "Por definir", "Procede (es un problema nuestro)", "No procede" };

    // Con la ficha abierta, cambiar el lote rehace la trazabilidad.
    partial void OnFLoteChanged(ComboItem? value)
    {
        // The check on FichaAbierta stops the trace from being loaded while Nuevo or Abrir is
        // still filling the fields before the form is shown.
        if (FichaAbierta) CargarTraza(value?.Id);
    }

    // Pestaña 2 · Equipo (D1) y las 5 disciplinas.
    [ObservableProperty] private string _fEquipo = "";
    [ObservableProperty] private string _fContencion = "";
    [ObservableProperty] private string _fPorques = "";
    [ObservableProperty] private string _fCausa = "";
    [ObservableProperty] private string _fCategoria = "";
    [ObservableProperty] private string _fPrevencion = "";
    [ObservableProperty] private string _fCierre = "";
    [ObservableProperty] private string _fRespuesta = "";
    [ObservableProperty] private string _fCostoTxt = "";
    public IReadOnlyList<string> Categorias6M { get; } = new[] { "", "Mano de obra", "Método", "Máquina", "Material", "Medición", "Medio ambiente" };

    public ObservableCollection<Disciplina8dRow> Disciplinas { get; } = new();
    [ObservableProperty] private string _faltaCerrar = "";

    // Pestaña 3 · Acciones (D7 + D8).
    public ObservableCollection<Accion8dRow> Acciones { get; } = new();
    public List<ComboItemTexto> TiposAccion { get; } = ReclamosService.TiposAccion
        .Select(t => new ComboItemTexto(t.Codigo, t.Nombre)).ToList();
    [ObservableProperty] private ComboItemTexto? _accTipo;
    [ObservableProperty] private string _accQue = "";
    [ObservableProperty] private string _accResp = "";
    [ObservableProperty] private DateTime? _accFecha;

    // Pestaña 4 · Trazabilidad.
    [ObservableProperty] private bool _hayLote;
    [ObservableProperty] private string _trazaTexto = "";
    public ObservableCollection<string> Rastreo { get; } = new();
    public ObservableCollection<AfectadoRow> Afectados { get; } = new();

    // ---------------- Operaciones ----------------

    [RelayCommand]
    private void Nuevo()
    {
        if (!PuedeEditar) { Aviso("Registrar reclamos pide el permiso de la planta.", true); return; }
        _id = null;
        FichaTitulo = "Nuevo reclamo";
        FFecha = DateTime.Today;
        FCliente = ""; FLote = null; FCantidadTxt = ""; FGravedad = "MEDIA"; FDescripcion = "";
        FProcede = 0;
        FEquipo = ""; FContencion = ""; FPorques = ""; FCausa = ""; FCategoria = "";
        FPrevencion = ""; FCierre = ""; FRespuesta = ""; FCostoTxt = "";
        EstaAbierto = true; FichaError = ""; FichaPestania = 0;
        Acciones.Clear(); Afectados.Clear(); Rastreo.Clear();
        HayLote = false;
        TrazaTexto = "Elige el lote reclamado para ver de dónde viene y quién más lo recibió.";
        PrepararAccion();
        ArmarDisciplinas(null);
        OnPropertyChanged(nameof(Existe));
        FichaAbierta = true;
    }

    /// La lista (solo los abiertos, o todos), los indicadores de los reclamos y el gráfico de los
    /// productos con más reclamos en 12 meses.
    private void Buscar()
    {
        try
        {
            Reclamos.Clear();
            foreach (var r in ReclamosService.Lista(SoloAbiertos)) Reclamos.Add(new ReclamoRow { R = r });
            var ind = ReclamosService.Indicadores();
            KpiAbiertos = ind.Abiertos.ToString() + (ind.Vencidos > 0 ? $" ({ind.Vencidos} vencidos)" : "");
            KpiSinContencion = ind.SinContencion.ToString();
            KpiCierre = ind.DiasPromedioCierre is double d ? d.ToString("0.#", InvComun.Cl) + " días" : "—";
            KpiProcede = ind.PctProcede is double p ? $"{p:0} %" : "—";
            KpiCosto = "$" + InvComun.N0(ind.Costo12m);
            Grafico = ind.PorProducto.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasHorizontales,
                Titulo = "Productos con más reclamos",
                Subtitulo = "Últimos 12 meses",
                EsMoneda = false, DecimalesCortos = 0,
                Etiquetas = ind.PorProducto.Select(x => x.Producto).ToList(),
                Series = { new SerieGrafico { Nombre = "Reclamos", Color = "#D13438", Valores = ind.PorProducto.Select(x => (double)x.Cuantos).ToList() } },
            };
        }
        catch (Exception ex)
        {
            Estado = "No se pudieron leer los reclamos: " + ex.Message;
            EstadoEsError = true;
        }
    }

    public void Abrir(ReclamoRow r) => Abrir(r.R.Id);

    private void Abrir(long id)
    {
        var r = ReclamosService.PorId(id);
        if (r == null) { Buscar(); return; }
        _id = r.Id;
        FichaTitulo = $"Reclamo N° {r.Numero} · {r.Cliente}";
        FFecha = r.Fecha;
        FCliente = r.Cliente;
        // If the saved lot is not among the 3000 loaded ones, the combo stays empty, and the next
        // save will write no lot.
        FLote = Lotes.FirstOrDefault(l => l.Id == r.LoteId);
        // Zero or negative quantities and costs are shown as empty, matching how an empty field is
        // saved as 0.
        FCantidadTxt = r.Cantidad > 0 ? r.Cantidad.ToString("0.###", InvComun.Cl) : "";
        FGravedad = r.Gravedad;
        FDescripcion = r.Descripcion;
        FProcede = r.Procede == null ? 0 : (r.Procede.Value ? 1 : 2);
        FEquipo = r.Equipo; FContencion = r.ContencionTxt; FPorques = r.Porques;
        FCausa = r.CausaRaiz; FCategoria = r.CausaCategoria; FPrevencion = r.Prevencion;
        FCierre = r.Cierre; FRespuesta = r.Respuesta;
        FCostoTxt = r.Costo > 0 ? r.Costo.ToString("0", InvComun.Cl) : "";
        EstaAbierto = r.EstaAbierto; FichaError = "";
        Acciones.Clear();
        foreach (var a in r.Acciones) Acciones.Add(new Accion8dRow { A = a });
        PrepararAccion();
        ArmarDisciplinas(r);
        CargarTraza(r.LoteId);
        OnPropertyChanged(nameof(Existe));
        FichaAbierta = true;
    }

    /// <summary>Las ocho disciplinas con su hecho/pendiente, más el pie de qué falta para cerrar.</summary>
    private void ArmarDisciplinas(ReclamosService.Reclamo? r)
    {
        Disciplinas.Clear();
        // A new complaint has no record, so eight steps are shown as pending and D1 is the current
        // one.
        var hechos = r?.Hechos ?? new bool[8];
        int paso = r?.PasoActual ?? 0;
        for (int i = 0; i < 8; i++)
            Disciplinas.Add(new Disciplina8dRow { Nombre = ReclamosService.Pasos[i], Hecha = hechos[i], Actual = i == paso });
        FaltaCerrar = r == null ? ""
            : !r.EstaAbierto ? $"Cerrado el {r.CerradoEn:dd-MM-yyyy}."
            : (r.FaltaParaCerrar() is { Count: > 0 } f && !(r.Procede == false))
                ? "Para cerrar falta: " + string.Join(", ", f) + "."
                : "Listo para cerrar: escribe el cierre (D8) y la respuesta al cliente.";
    }

    private void PrepararAccion()
    {
        // Index 1 of TiposAccion is taken as the default type, so the order of that list matters
        // here.
        AccTipo = TiposAccion[1]; // CORRECTIVA
        AccQue = ""; AccResp = "";
        // A new action is due one week from today by default.
        AccFecha = DateTime.Today.AddDays(7);
    }

    private void CargarTraza(long? loteId)
    {
        Afectados.Clear(); Rastreo.Clear();
        HayLote = loteId != null;
        if (loteId == null)
        {
            TrazaTexto = "Elige el lote reclamado (pestaña Datos) para ver de dónde viene y quién más lo recibió.";
            return;
        }
        // De dónde viene: la cadena de insumos del lote reclamado, a la vista en 1 segundo.
        foreach (var p in LotesService.Rastrear(FLote?.Nombre.Split(" · ")[0] ?? ""))
            Rastreo.Add((p.Nivel < 0 ? "   ← " : p.Nivel == 0 ? "" : new string(' ', p.Nivel * 3) + "→ ")
                        + p.Titulo + (p.Detalle.Length > 0 ? " — " + p.Detalle : ""));
        // Quiénes más recibieron lotes con los mismos insumos: de ahí sale la contención (D3).
        foreach (var a in ReclamosService.OtrosAfectados(loteId.Value)) Afectados.Add(new AfectadoRow { A = a });
        TrazaTexto = Afectados.Count == 0
            ? "Ningún otro lote de producto lleva los mismos lotes de insumo."
            : $"{Afectados.Count} {(Afectados.Count == 1 ? "lote más lleva" : "lotes más llevan")} alguno de los mismos insumos: revisa si hay que avisar a esos clientes o retenerlos (contención, D3).";
    }

    /// <summary>Guarda los datos del reclamo y las disciplinas. Sin id, pasa a existir.</summary>
    private bool GuardarDatos()
    {
        double cantidad = 0;
        // An empty quantity is valid and is stored as 0. Only text that is present but not a
        // number is rejected, and the user is sent back to the Datos tab.
        if (FCantidadTxt.Trim().Length > 0 && !InvComun.LeerNumero(FCantidadTxt, out cantidad))
        { FichaError = "La cantidad debe ser un número."; FichaPestania = 0; return false; }
        // A client is matched by name, ignoring case, only against the loaded list. A name that is
        // not in the list goes through as free text with no id.
        var cli = Clientes.FirstOrDefault(c => c.Nombre.Equals(FCliente.Trim(), StringComparison.OrdinalIgnoreCase));
        // An empty date is saved as today. Only the date part is kept, so two saves on the same
        // day do not differ by the time of day.
        var res = ReclamosService.Guardar(_id, (FFecha ?? DateTime.Today).Date, cli?.Id,
            cli == null ? FCliente : "", null, FLote?.Id, cantidad, FGravedad, FDescripcion,
            FProcede switch { 1 => true, 2 => false, _ => null });
        if (res.Error != null) { FichaError = res.Error; FichaPestania = 0; return false; }
        _id = res.Id;
        OnPropertyChanged(nameof(Existe));
        double costo = 0;
        // The cost is read only after the main data has been saved. A bad cost therefore fails
        // after Guardar has already given the complaint an id (kept above, so the next save does
        // not insert it again), and it sends the user to tab 1.
        if (FCostoTxt.Trim().Length > 0 && !InvComun.LeerNumero(FCostoTxt, out costo))
        { FichaError = "El costo debe ser un número."; FichaPestania = 1; return false; }
        var err = ReclamosService.GuardarDisciplinas(res.Id, FEquipo, FContencion, FPorques, FCausa, FCategoria, FPrevencion, FCierre, FRespuesta, costo);
        if (err != null) { FichaError = err; FichaPestania = 1; return false; }
        FichaError = "";
        return true;
    }

    [RelayCommand]
    private void Guardar()
    {
        if (!GuardarDatos()) return;
        // Abrir resets the tab to 0, so the current tab is kept here and restored afterwards, and
        // the user stays where they pressed Guardar.
        int p = FichaPestania;
        Abrir(_id!.Value);
        FichaPestania = p;
        Buscar();
        Aviso("Reclamo guardado.", false);
    }

    [RelayCommand]
    private void AgregarAccion()
    {
        // Una acción necesita el reclamo guardado: lo guarda antes, y si no se puede, se queda
        // con lo escrito y el error.
        if (!GuardarDatos()) return;
        var err = ReclamosService.AgregarAccion(_id!.Value, AccTipo?.Valor ?? "CORRECTIVA", AccQue, AccResp, AccFecha);
        if (err != null) { FichaError = err; return; }
        // Adding an action can change which disciplines are done, so the form is saved again and
        // the steps are recalculated before the reload.
        GuardarDatos();
        Abrir(_id.Value);
        FichaPestania = 2; // se queda en Acciones: para registrar la siguiente
    }

    public void MarcarAccion(Accion8dRow a, bool hecha)
    {
        ReclamosService.MarcarAccion(a.A.Id, hecha);
        // Same as when an action is added: a done/pending change can finish or reopen a
        // discipline, so the form is saved before Abrir shows the new state.
        if (!GuardarDatos()) return;
        Abrir(_id!.Value);
        FichaPestania = 2;
    }

    public void QuitarAccion(Accion8dRow a)
    {
        ReclamosService.QuitarAccion(a.A.Id);
        Abrir(_id!.Value);
        FichaPestania = 2;
    }

    [RelayCommand]
    private void CerrarReclamo()
    {
        if (!GuardarDatos()) return;
        var err = ReclamosService.Cerrar(_id!.Value);
        // Abrir reloads the form and clears FichaError, so the error and tab are set again after
        // it; the reload still shows the data saved just before the failed close.
        if (err != null) { FichaError = err; FichaPestania = 1; Abrir(_id.Value); FichaPestania = 1; FichaError = err; return; }
        FichaAbierta = false;
        Buscar();
        Aviso("Reclamo cerrado.", false);
    }

    [RelayCommand]
    private void Reabrir()
    {
        if (_id == null) return;
        ReclamosService.Reabrir(_id.Value);
        Abrir(_id.Value);
        Buscar();
    }

    [RelayCommand]
    private void Eliminar()
    {
        if (_id == null) return;
        ReclamosService.Eliminar(_id.Value);
        FichaAbierta = false;
        Buscar();
        Aviso("Reclamo eliminado.", false);
    }

    /// <summary>D3: deja el lote en retención y anota el motivo.</summary>
    [RelayCommand]
    private void RetenerLote()
    {
        if (FLote == null) return;
        // The reason text uses "nuevo" until the complaint has an id. If the complaint has
        // vanished from the database, the number is left blank.
        string err = LotesService.Retener(FLote.Id, $"Reclamo de cliente N° {(_id == null ? "nuevo" : ReclamosService.PorId(_id.Value)?.Numero.ToString())}");
        FichaError = err ?? "";
        if (err == null && FContencion.Trim().Length == 0)
            FContencion = $"Lote {FLote.Nombre.Split(" · ")[0]} retenido el {DateTime.Today:dd-MM-yyyy}.";
        if (err == null)
        {
            // The hold has already been applied at this point. If the save fails, the method stops
            // and leaves the edits and the error on screen.
            if (!GuardarDatos()) return;
            Abrir(_id!.Value);
            FichaPestania = 3;
            Aviso("Lote retenido: queda fuera de lo disponible hasta liberarlo en Lotes y trazabilidad.", false);
        }
    }

    [RelayCommand]
    private void Certificado()
    {
        if (FLote == null) return;
        string? path = CertificadoCalidadPdf.Guardar(FLote.Id, Carpetas.Descargas, FCliente);
        // A null path is read as a lot that is not a product lot. That is the only cause this
        // message gives.
        if (path == null) { FichaError = "No se pudo armar el certificado (el lote no es de producto)."; return; }
        Plataforma.AbrirEnSistema(path);
        Aviso("Certificado de calidad del lote en Descargas.", false);
    }

    [RelayCommand]
    private void CerrarFicha() { FichaAbierta = false; Buscar(); }
}
