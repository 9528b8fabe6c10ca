/*
 * Backs a quality screen with three sections: a read-only control plan per route, gage
 * repeatability and reproducibility (MSA) studies, and PPAP files with their deliverables and
 * signed certificate. The constructor fills the route list and loads all three sections up front.
 * After that, each section reloads from CalidadReguladaService when its selection or inputs
 * change. In the MSA section, the operator text, the piece count and the repetition count shape an
 * editable grid, and LeerMatriz turns that grid into an operator → piece → trial array for both
 * calculation and saving. Status messages from every section go through the shared
 * Estado/EstadoEsError pair via Aviso.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class CalidadReguladaViewModel : ViewModelBase
{
    [ObservableProperty] private int _pestania;

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// Caminos must be filled before _caminoSel is picked from it. Assigning the field directly
    /// does not fire OnCaminoSelChanged, so CargarPlan is called explicitly. The MSA list and the
    /// PPAP list are then loaded independently.
    /// </summary>
    public CalidadReguladaViewModel()
    {
        Caminos = PerfilesFabricaService.Perfiles(true).Select(p => new ComboItem(p.Id, p.Nombre)).ToList();
        _caminoSel = Caminos.FirstOrDefault();
        CargarPlan();
        CargarMsa();
        CargarPpap();
    }

    /// <summary>
    /// Single place where status text and its error flag change together; an empty text with false
    /// clears the status line.
    /// </summary>
    private void Aviso(string t, bool e)
    {
        Estado = t;
        EstadoEsError = e;
    }

    // ------------------------------------------------------------ PLAN (solo lectura)
    public List<ComboItem> Caminos { get; }
    [ObservableProperty] private ComboItem? _caminoSel;
    public ObservableCollection<FilaPlanRow> Plan { get; } = new ObservableCollection<FilaPlanRow>();
    [ObservableProperty] private string _planResumen = "";

    /// <summary>
    /// Any change of selected route rebuilds the plan rows and the summary.
    /// </summary>
    partial void OnCaminoSelChanged(ComboItem? value) => CargarPlan();

    private void CargarPlan()
    {
        Plan.Clear();
        ComboItem? cm = CaminoSel;
        if (cm == null)
        {
            PlanResumen = "Crea primero un camino en el Dibujo del proceso.";
            return;
        }
        List<CalidadReguladaService.FilaPlan> filas = CalidadReguladaService.PlanDeControl(cm.Id);
        // PrimeraDelPaso is true only when a row's Paso differs from the row before it, so the
        // grouping assumes rows arrive ordered by step; starting at -1 flags the first row unless
        // its own Paso is -1.
        int prev = -1;
        foreach (CalidadReguladaService.FilaPlan f in filas)
        {
            Plan.Add(new FilaPlanRow { F = f, PrimeraDelPaso = f.Paso != prev });
            prev = f.Paso;
        }
        // Rows whose characteristic starts with "—" count as stages without control and the rest
        // as controlled characteristics, while the critical count covers every row with Clase
        // "Crítica". Example: 5 rows, one starting with "—" and two critical, give "4
        // característica(s) controlada(s), 2 crítica(s) · 1 etapa(s) sin control".
        int sinControl = filas.Count(f => f.Caracteristica.StartsWith("—"));
        PlanResumen = filas.Count(f => !f.Caracteristica.StartsWith("—")) + " característica(s) controlada(s), "
            + filas.Count(f => f.Clase == "Crítica") + " crítica(s)"
            + (sinControl > 0 ? " · " + sinControl + " etapa(s) sin control" : "");
    }

    [RelayCommand]
    private void ExportarPlan()
    {
        ComboItem? cm = CaminoSel;
        if (cm == null)
            return;
        try
        {
            // The workbook is written to a free path in the downloads folder and then opened; any
            // exception from either step only becomes an error status.
            string ruta = Carpetas.RutaLibre("Plan de control " + cm.Nombre, ".xlsx");
            CalidadReguladaService.PlanDeControlExcel(cm.Id, ruta);
            Plataforma.AbrirEnSistema(ruta);
            Aviso("Plan de control en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo exportar: " + ex.Message, true);
        }
    }

    // ------------------------------------------------------------ MSA
    public ObservableCollection<EstudioMsaRow> Estudios { get; } = new ObservableCollection<EstudioMsaRow>();
    /// <summary>
    /// Computed from Estudios, so it has to be re-announced by hand after each reload, as CargarMsa
    /// does.
    /// </summary>
    public bool SinEstudios => Estudios.Count == 0;

    [ObservableProperty] private bool _editandoMsa;
    public List<ComboItem> Instrumentos { get; private set; } = new List<ComboItem>();
    public List<ComboItem> Caracteristicas { get; private set; } = new List<ComboItem>();
    [ObservableProperty] private ComboItem? _instrumentoSel;
    [ObservableProperty] private ComboItem? _caracteristicaSel;
    [ObservableProperty] private string _operadoresTxt = "";
    [ObservableProperty] private int _piezas = 10;
    [ObservableProperty] private int _repeticiones = 2;
    /// <summary>
    /// Range(2, 9) yields piece counts 2 through 10.
    /// </summary>
    public List<int> OpcionesPiezas { get; } = Enumerable.Range(2, 9).ToList();
    public List<int> OpcionesRepeticiones { get; } = new List<int> { 2, 3 };

    public ObservableCollection<FilaMsa> Matriz { get; } = new ObservableCollection<FilaMsa>();

    [ObservableProperty] private string _resultadoMsa = "";          // veredicto
    /// <summary>
    /// Depends on ResultadoMsa, so OnResultadoMsaChanged raises it whenever the verdict text
    /// changes.
    /// </summary>
    public bool HayResultadoMsa => ResultadoMsa.Length > 0;
    [ObservableProperty] private string _detalleMsa = "";
    [ObservableProperty] private IBrush _colorMsa = Paleta.Verde;

    partial void OnResultadoMsaChanged(string value) => OnPropertyChanged(nameof(HayResultadoMsa));

    private void CargarMsa()
    {
        Estudios.Clear();
        foreach (CalidadReguladaService.EstudioMsa e in CalidadReguladaService.Estudios())
            Estudios.Add(new EstudioMsaRow { E = e });
        OnPropertyChanged(nameof(SinEstudios));
    }

    /// <summary>
    /// Splits on comma, semicolon or middle dot, trims, drops blanks and keeps at most three names.
    /// Example: "Ana; Luis, , Eva · Pedro" gives Ana, Luis, Eva.
    /// </summary>
    private List<string> Operadores() => OperadoresTxt.Split(new[] { ',', ';', '·' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(o => o.Trim()).Where(o => o.Length > 0).Take(3).ToList();

    [RelayCommand]
    private void NuevoMsa()
    {
        // Id 0 is a placeholder entry; later it becomes a null instrument or characteristic on
        // save and yields no tolerance in CalcularMsa.
        Instrumentos = new List<ComboItem> { new ComboItem(0, "— (sin instrumento registrado)") }
            .Concat(InstrumentosService.Lista(true).Select(i => new ComboItem(i.Id, i.Codigo + " · " + i.Nombre))).ToList();
        Caracteristicas = new List<ComboItem> { new ComboItem(0, "— (sin característica)") }
            .Concat(CalidadService.Puntos(null, true).Where(p => p.EsMedida).Select(p => new ComboItem(
                p.Id,
                p.Nombre + " (" + p.RangoTxt + ")"))).ToList();
        OnPropertyChanged(nameof(Instrumentos));
        OnPropertyChanged(nameof(Caracteristicas));
        InstrumentoSel = Instrumentos.FirstOrDefault();
        // Prefers the first real characteristic and falls back to the placeholder only when the
        // list has nothing else.
        CaracteristicaSel = Caracteristicas.Skip(1).FirstOrDefault() ?? Caracteristicas.FirstOrDefault();
        // Backing fields are set directly so the change handlers do not rebuild the grid here; the
        // matching notifications are then raised by hand.
        _piezas = 10;
        _repeticiones = 2;
        OnPropertyChanged(nameof(Piezas));
        OnPropertyChanged(nameof(Repeticiones));
        OperadoresTxt = "Persona A, Persona B, Persona C";
        ResultadoMsa = "";
        DetalleMsa = "";
        // Must be true before ArmarMatriz, which does nothing otherwise. Clearing Matriz first
        // means no value typed in an earlier study survives into the new, blank grid.
        EditandoMsa = true;
        Matriz.Clear();
        ArmarMatriz();
    }

    /// <summary>
    /// Each input that changes the grid's shape triggers a rebuild that keeps what was already
    /// typed.
    /// </summary>
    partial void OnOperadoresTxtChanged(string value) => ArmarMatriz();
    partial void OnPiezasChanged(int value) => ArmarMatriz();
    partial void OnRepeticionesChanged(int value) => ArmarMatriz();

    /// <summary>La planilla cambia de forma: conserva lo tecleado por si un cambio es a ciegas.</summary>
    private void ArmarMatriz()
    {
        // Outside edit mode nothing is rebuilt, so after CancelarMsa or GuardarMsa edits to these
        // inputs leave Matriz empty.
        if (!EditandoMsa)
            return;
        // Values are kept by position (operator index, trial index), not by name, so renaming an
        // operator keeps that row's numbers. Dropping pieces from 10 to 8 keeps the first 8 cells,
        // and raising them again adds blank cells.
        Dictionary<(int, int), List<string>> previo = Matriz
            .ToDictionary(f => (f.Operador, f.Ensayo), f => f.Celdas.Select(c => c.Texto).ToList());
        Matriz.Clear();
        List<string> nombres = Operadores();
        for (int o = 0; o < nombres.Count; o++)
        {
            for (int e = 0; e < Repeticiones; e++)
            {
                // Example title for the second operator's second trial: "Luis · vez 2".
                var fila = new FilaMsa { Operador = o, Ensayo = e, Titulo = nombres[o] + " · vez " + (e + 1) };
                for (int p = 0; p < Piezas; p++)
                    fila.Celdas.Add(new CeldaMsa
                    {
                        Texto = previo.TryGetValue((o, e), out List<string>? v) && p < v.Count ? v[p] : "",
                    });
                Matriz.Add(fila);
            }
        }
    }

    /// <summary>Valores en operador → pieza → ensayo.</summary>
    private double[][][]? LeerMatriz(out string? error)
    {
        error = null;
        List<string> nombres = Operadores();
        // Sized from the same Operadores(), Piezas and Repeticiones that ArmarMatriz used, so each
        // grid row's indices fall inside the array.
        var x = new double[nombres.Count][][];
        for (int o = 0; o < nombres.Count; o++)
        {
            x[o] = new double[Piezas][];
            for (int p = 0; p < Piezas; p++)
                x[o][p] = new double[Repeticiones];
        }
        // Every cell must parse with InvComun.LeerNumero. The first empty or non-numeric cell
        // aborts with a message that gives the 1-based piece number and the row title.
        foreach (FilaMsa fila in Matriz)
        {
            for (int p = 0; p < fila.Celdas.Count; p++)
            {
                if (!InvComun.LeerNumero(fila.Celdas[p].Texto, out double v))
                {
                    error = "Falta o no es un número la medida de la pieza " + (p + 1) + " (" + fila.Titulo + ").";
                    return null;
                }
                x[fila.Operador][p][fila.Ensayo] = v;
            }
        }
        return x;
    }

    [RelayCommand]
    private void CalcularMsa()
    {
        double[][][]? m = LeerMatriz(out string? error);
        if (m == null)
        {
            Aviso(error ?? "", true);
            return;
        }
        // Tolerance is Maximo − Minimo of the chosen characteristic, looked up again from
        // CalidadService, and is set only when both bounds exist. Example: 9.8 to 10.2 gives 0.4;
        // the placeholder or a one-sided limit gives null.
        double? tol = CaracteristicaSel != null && CaracteristicaSel.Id > 0
            ? CalidadService.Puntos(null, false).FirstOrDefault(p => p.Id == CaracteristicaSel.Id) is CalidadService.Punto pt
              && pt.Minimo != null && pt.Maximo != null
                ? pt.Maximo.Value - pt.Minimo.Value
                : null
            : null;
        (CalidadReguladaService.ResultadoMsa r, string? calcError) = CalidadReguladaService.CalcularMsa(m, tol);
        if (calcError != null)
        {
            Aviso(calcError, true);
            return;
        }
        MostrarResultado(r);
        // A successful calculation clears any earlier error status.
        Aviso("", false);
    }

    private void MostrarResultado(CalidadReguladaService.ResultadoMsa r)
    {
        // Produces text such as "Aceptable: %GRR 8.4 % de la variación (12.3 % de la tolerancia) ·
        // 6 categorías distintas"; the tolerance part appears only when the service returned
        // PctTolerancia.
        ResultadoMsa = r.Veredicto + ": %GRR " + r.PctGrr.ToString("0.#", InvComun.Cl) + " %"
                     + (r.PctTolerancia != null ? " de la variación (" + r.PctTolerancia.Value.ToString("0.#", InvComun.Cl) + " % de la tolerancia)" : " de la variación")
                     + " · " + r.Ndc.ToString("0") + " categorías distintas";
        DetalleMsa = r.Lectura
                   + " Repetibilidad (el instrumento) " + r.PctEv.ToString("0.#", InvComun.Cl)
                   + " % · reproducibilidad (las personas) " + r.PctAv.ToString("0.#", InvComun.Cl)
                   + " % · las piezas " + r.PctPv.ToString("0.#", InvComun.Cl) + " %.";
        // Only "Aceptable" is green and "Condicional" amber; any other verdict text shows red.
        ColorMsa = r.Veredicto == "Aceptable" ? Paleta.Verde : (r.Veredicto == "Condicional" ? Paleta.Ambar : Paleta.Rojo);
    }

    [RelayCommand]
    private void GuardarMsa()
    {
        double[][][]? m = LeerMatriz(out string? error);
        if (m == null)
        {
            Aviso(error ?? "", true);
            return;
        }
        (long _, CalidadReguladaService.ResultadoMsa r, string? err) = CalidadReguladaService.GuardarMsa(
            InstrumentoSel != null && InstrumentoSel.Id > 0 ? InstrumentoSel.Id : null,
            CaracteristicaSel != null && CaracteristicaSel.Id > 0 ? CaracteristicaSel.Id : null,
            Operadores(), m);
        // Placeholder selections are passed as null ids. The service returns the new id (ignored
        // here), the computed result and an error, and the error takes priority.
        if (err != null)
        {
            Aviso(err, true);
            return;
        }
        MostrarResultado(r);
        // Ending edit mode before reloading leaves the saved study visible in the list, and the
        // status repeats the verdict.
        EditandoMsa = false;
        CargarMsa();
        Aviso("Estudio guardado: " + ResultadoMsa, false);
    }

    /// <summary>
    /// Clears the grid and leaves edit mode without saving anything.
    /// </summary>
    [RelayCommand] private void CancelarMsa() { EditandoMsa = false; Matriz.Clear(); }

    // ------------------------------------------------------------ PPAP
    public ObservableCollection<PpapRow> Ppaps { get; } = new ObservableCollection<PpapRow>();
    public bool SinPpap => Ppaps.Count == 0;
    public bool HayPpapSel => PpapSel != null;
    /// <summary>
    /// Both flags depend on the selected PPAP's state and are re-announced in CargarElementos on
    /// every selection change.
    /// </summary>
    public bool PuedeFirmar => PpapSel?.P.Estado == "ABIERTO";     // se firma un PPAP abierto
    public bool PuedeResponder => PpapSel?.P.Estado == "ENVIADO";  // lo que vuelve del cliente

    [ObservableProperty] private PpapRow? _ppapSel;
    public ObservableCollection<ElementoPpapRow> Elementos { get; } = new ObservableCollection<ElementoPpapRow>();
    [ObservableProperty] private string _firmaTxt = "";

    /// <summary>
    /// Reloads all PPAPs and tries to reselect the one with id elegir, falling back to the first.
    /// Setting PpapSel then refreshes the elements through OnPpapSelChanged when the value changes.
    /// </summary>
    private void CargarPpap(long? elegir = null)
    {
        Ppaps.Clear();
        foreach (CalidadReguladaService.Ppap p in CalidadReguladaService.ListaPpap())
            Ppaps.Add(new PpapRow { P = p });
        OnPropertyChanged(nameof(SinPpap));
        PpapSel = Ppaps.FirstOrDefault(p => p.P.Id == elegir) ?? Ppaps.FirstOrDefault();
    }

    partial void OnPpapSelChanged(PpapRow? value) => CargarElementos();

    private void CargarElementos()
    {
        Elementos.Clear();
        OnPropertyChanged(nameof(HayPpapSel));
        OnPropertyChanged(nameof(PuedeFirmar));
        OnPropertyChanged(nameof(PuedeResponder));
        PpapRow? p = PpapSel;
        if (p == null)
        {
            FirmaTxt = "";
            return;
        }
        // Requerido depends on the PPAP level and the element number. Rows are editable only while
        // the PPAP is ABIERTO.
        foreach (CalidadReguladaService.ElementoPpap e in p.P.Elementos)
            Elementos.Add(new ElementoPpapRow
            {
                E = e,
                Requerido = CalidadReguladaService.Requerido(p.P.Nivel, e.N),
                Editable = p.P.Estado == "ABIERTO" && e.N != 18,   // el 18 es el certificado firmado
                Listo = e.Estado == "LISTO",
                NoAplica = e.Estado == "NO_APLICA",
                Nota = e.Nota,
            });
        // FirmaPorId reports through ok whether the stored signature still matches its content,
        // and the text shown reflects that check.
        if (p.P.FirmaId is long fid)
        {
            CalidadReguladaService.Firma? f = CalidadReguladaService.FirmaPorId(fid, out bool ok);
            FirmaTxt = f == null ? "" : f.Texto + (ok ? " · sello correcto" : " · ¡el contenido firmado fue alterado!");
        }
        else
            FirmaTxt = "";
    }

    /// <summary>Marca o desmarca un entregable (lo que aplica y lo que no).</summary>
    public void GuardarElemento(ElementoPpapRow r)
    {
        PpapRow? p = PpapSel;
        // Non-editable rows are ignored. State precedence is NoAplica, then Listo, then PENDIENTE,
        // so a row with both boxes ticked is saved as NO_APLICA.
        if (p == null || !r.Editable)
            return;
        string? err = CalidadReguladaService.GuardarElemento(
            p.P.Id, r.E.N, r.NoAplica ? "NO_APLICA" : r.Listo ? "LISTO" : "PENDIENTE", r.Nota);
        if (err != null)
            Aviso(err, true);
        else
            CargarPpap(p.P.Id);
    }

    // ---- nuevo PPAP
    [ObservableProperty] private bool _modalPpap;
    public List<ComboItem> ProductosPpap { get; private set; } = new List<ComboItem>();
    public List<ComboItem> ClientesPpap { get; private set; } = new List<ComboItem>();
    [ObservableProperty] private ComboItem? _productoPpap;
    [ObservableProperty] private ComboItem? _clientePpap;
    [ObservableProperty] private int _nivelPpap = 3;
    public List<int> Niveles { get; } = new List<int> { 1, 2, 3, 4, 5 };
    [ObservableProperty] private string _numeroParte = "";
    [ObservableProperty] private string _revision = "";
    [ObservableProperty] private string _errorModal = "";

    [RelayCommand]
    private void NuevoPpap()
    {
        using (SqliteConnection cn = Db.Open())
        {
            // Only active products and clients whose borrado is 0 or null are offered, sorted by
            // name and capped at 5000 each. Both queries share one connection, disposed right
            // after.
            ProductosPpap = Db.Query(cn, "SELECT id, nombre FROM productos WHERE activo = 1 ORDER BY nombre LIMIT 5000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
            ClientesPpap = Db.Query(cn, "SELECT id, razon_social FROM clientes WHERE IFNULL(borrado,0) = 0 ORDER BY razon_social LIMIT 5000")
                .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["razon_social"]) ?? "")).ToList();
        }
        OnPropertyChanged(nameof(ProductosPpap));
        OnPropertyChanged(nameof(ClientesPpap));
        ProductoPpap = null;
        ClientePpap = null;
        NivelPpap = 3;
        NumeroParte = "";
        // Defaults for a new PPAP are level 3, revision "A", and no product or client selected.
        Revision = "A";
        ErrorModal = "";
        ModalPpap = true;
    }

    [RelayCommand] private void CerrarPpap() { ModalPpap = false; ErrorModal = ""; }

    [RelayCommand]
    private void CrearPpap()
    {
        // A product is required, while the client is optional and goes to the service as null.
        if (ProductoPpap == null)
        {
            ErrorModal = "Elige el producto.";
            return;
        }
        (long id, string? err) = CalidadReguladaService.CrearPpap(
            ProductoPpap.Id, ClientePpap?.Id, NivelPpap, NumeroParte, Revision);
        if (err != null)
        {
            ErrorModal = err;
            return;
        }
        ModalPpap = false;
        CargarPpap(id);
        Aviso("PPAP abierto: Gescom marcó solo lo que ya tiene respaldado. Completa el resto y firma el certificado.", false);
    }

    // ---- la firma
    [ObservableProperty] private bool _modalFirma;
    [ObservableProperty] private string _usuarioFirma = "";
    [ObservableProperty] private string _claveFirma = "";
    [ObservableProperty] private string _errorFirma = "";

    public string SignificadoFirma => "Certifico que las muestras representan la producción y que se cumplen todos los requisitos del cliente";

    [RelayCommand]
    private void AbrirFirma()
    {
        // Prefills the session user; the password always starts empty.
        UsuarioFirma = Session.Usuario;
        ClaveFirma = "";
        ErrorFirma = "";
        ModalFirma = true;
    }

    [RelayCommand] private void CerrarFirma() { ModalFirma = false; ClaveFirma = ""; }

    [RelayCommand]
    private void Firmar()
    {
        PpapRow? p = PpapSel;
        if (p == null)
            return;
        string? err = CalidadReguladaService.FirmarPsw(p.P.Id, UsuarioFirma, ClaveFirma);
        // The password is wiped right after the attempt, whether it succeeded or not, so it is not
        // kept in the view model.
        ClaveFirma = "";
        if (err != null)
        {
            ErrorFirma = err;
            return;
        }
        ModalFirma = false;
        CargarPpap(p.P.Id);
        Aviso("Certificado firmado: el PPAP quedó enviado y ya no cambia.", false);
    }

    [RelayCommand]
    private void Responder(string? cual)
    {
        PpapRow? p = PpapSel;
        if (p == null)
            return;
        // Only the parameter "si" counts as approval; any other value, including null, is recorded
        // as a rejection, with an empty note.
        string? err = CalidadReguladaService.RespuestaCliente(p.P.Id, cual == "si", "");
        if (err != null)
        {
            Aviso(err, true);
            return;
        }
        CargarPpap(p.P.Id);
        Aviso(cual == "si"
            ? "Anotado: el cliente aprobó la pieza."
            : "Anotado: el cliente la rechazó. Abre un PPAP nuevo con la corrección.", false);
    }
}
