using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using PC = PrivoRix.Services.PrototipoCompras;

namespace PrivoRix.ViewModels;

/// Prototipo "Ingresar Compra de Productos": clasifica documentos y guía la
/// decisión paso a paso (inventario → productos × proveedor; servicio → lista
/// sin inventario; otro → cuenta por pagar).
public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{
    /// Título de la pantalla según el modo de ingreso.
    public static string Titulo => !PC.ModoDirecto() ? "Subida masiva Factura" : "Conciliación de Compras";

    /// Factura revisada en vivo desde compras (cuando se entró desde la aprobación).
    public static long RevisarCompraId { get; set; }

    /// Factura a mostrar al volver al menú (la pone la Bandeja al marcar Revisar).
    public static long RevisarDesdeBandeja { get; set; }

    /// Abre la revisión de una factura pendiente en compras y, si corresponde, la pregunta por el proveedor.
    private void AbrirDesdeBandeja(long compraId)
    {
        // Set before anything else, because the early exit below relies on VolverABandeja, which
        // does nothing unless this flag is true.
        _desdeBandeja = true;
        ResultadoAbierto = false; // no reemitir un ingreso que ya estaba mostrado
        var pend = PC.PendienteEnCompras(compraId);   // ya no está en la bandeja: hay que ir a buscarla a compras
        // With no pending purchase the notice is left for the bandeja and navigation goes back at
        // once, without opening a review.
        if (pend is null) { BandejaFacturasViewModel.AvisoAlVolver = "Esa factura ya no tiene nada por ingresar."; VolverABandeja(); return; }
        var (doc, lineas) = pend.Value;
        _filaRevision = null;                       // vuelve sola a la bandeja al aplicar
        AbrirRevision(doc, lineas);
        // The second value picks the wording: a supplier already marked as services is asked
        // again, otherwise it is treated as new.
        var (preg, sinInv) = PC.PreguntaProveedor(doc, lineas.Select(l => l.Descripcion));
        PreguntaProveedor = preg;
        PreguntaProveedorTexto = sinInv
            ? $"{doc.ProveedorNombre} está marcado como proveedor de servicios: ¿vende productos inventariables?"
            : $"Proveedor nuevo: ¿{doc.ProveedorNombre} vende productos inventariables?";
        // Clears any status message left from a previous action.
        Avisar("");
    }

    /// Vuelve a la bandeja de facturas (la abrió la Bandeja; se terminó o se abandona).
    private void VolverABandeja()
    {
        // This is a no-op unless the screen was entered from the bandeja, so it is safe to call
        // from any exit path.
        if (!_desdeBandeja) return;
        _desdeBandeja = false;
        RevisionAbierta = false;
        ResultadoAbierto = false;
        IrA?.Invoke("Bandeja de facturas");
    }


    // ---- pestaña ----
    [ObservableProperty] private int _pestania;
    [ObservableProperty] private bool _estadoEsError;

    // ---- secciones de trabajo ----
    [ObservableProperty] private PC.Grupo _grupoVisible = PC.Grupo.Inventario;  // arranca en inventario
    [ObservableProperty] private bool _verDescartadas;
    /// <summary>
    /// The discarded view hides all three group sections.
    /// </summary>
    public bool EnGrupoInventario => !VerDescartadas && GrupoVisible == PC.Grupo.Inventario;
    public bool EnGrupoPorDecidir => !VerDescartadas && GrupoVisible == PC.Grupo.PorDecidir;
    public bool EnGrupoServicios => !VerDescartadas && GrupoVisible == PC.Grupo.Servicios;
    public string TextoGrupoInventario => $"De inventario ({_todos.Count(d => !d.Descartada && d.Clase.Grupo == PC.Grupo.Inventario)})";
    public string TextoGrupoPorDecidir => $"Por decidir ({_todos.Count(d => !d.Descartada && d.PorDecidir)})";
    public string TextoGrupoServicios => $"Servicios ({_todos.Count(d => !d.Descartada && d.SinInventario)})";
    public string TextoGrupoDescartadas => $"Descartadas ({_todos.Count(d => d.Descartada)})";
    public bool HayDescartadas => _todos.Any(d => d.Descartada);

    /// <summary>
    /// Choosing a group always leaves the discarded view.
    /// </summary>
    private void VerGrupo(PC.Grupo g) { VerDescartadas = false; GrupoVisible = g; }
    [RelayCommand] private void VerInventario() => VerGrupo(PC.Grupo.Inventario);
    [RelayCommand] private void VerPorDecidir() => VerGrupo(PC.Grupo.PorDecidir);
    [RelayCommand] private void VerServicios() => VerGrupo(PC.Grupo.Servicios);
    [RelayCommand] private void MostrarDescartadas() => VerDescartadas = true;

    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private bool _revisionAbierta;
    [ObservableProperty] private bool _iaConsultando;

    // ---- máquina de la revisión de compras ----

    public void Refrescar()
    {
        // The request is reset to 0 before opening so a later Refrescar does not reopen the same
        // invoice. Zero or less means nothing to open.
        if (RevisarDesdeBandeja > 0) { var id = RevisarDesdeBandeja; RevisarDesdeBandeja = 0; AbrirDesdeBandeja(id); }
    }

    /// Vuelve al menú (lo cablea la shell).
    public Action<string>? IrA { get; set; }

    private DocumentoPrototipoFila? _filaRevision;
    private bool _desdeBandeja;   // se entró desde "Ingresar facturas": al terminar se vuelve a la bandeja

    [ObservableProperty] private bool _preguntaProveedor;
    [ObservableProperty] private bool _confirmandoReal;
    [ObservableProperty] private string _categoriaTodasSel = PC.SinCategoria;
    [ObservableProperty] private string _subcategoriaTodasSel = PC.SinCategoria;
    [ObservableProperty] private bool _creandoCategoriaTodas;
    [ObservableProperty] private bool _creandoSubcategoriaTodas;
    public const string TodasLasCategorias = "Todas las categorías";

    [ObservableProperty] private LineaPrototipo _lineaSel;
    private PC.Documento _docRevision;
    [ObservableProperty] private bool _resultadoAbierto;
    [ObservableProperty] private bool _soloPendientes;
    [ObservableProperty] private bool _fichaAbierta;
    [ObservableProperty] private long _editId;
    [ObservableProperty] private PC.Opcion _editCategoria;
    [ObservableProperty] private PC.Opcion _editSubcategoria;
    [ObservableProperty] private bool _bitacoraAbierta;
    [ObservableProperty] private bool _confirmandoVaciar;
    [ObservableProperty] private PC.Importacion _porDeshacer;
    private readonly Action _alCambiarMenu;

    // ---- listas de precios de proveedor ----
    private const string SinColumna = "(ninguna)";
    private ListasProveedor.Planilla _planilla;
    [ObservableProperty] private bool _listaModalAbierta;
    [ObservableProperty] private PC.Proveedor _listaProveedorSel;
    [ObservableProperty] private string _colCodigoSel;
    [ObservableProperty] private string _colDescripcionSel;
    [ObservableProperty] private string _colEanSel;
    [ObservableProperty] private string _colPrecioSel;
    [ObservableProperty] private bool _listaVerAbierta;

    private DocumentoPrototipoFila NuevaFila(PC.Documento d, HashSet<string> hechas,
        HashSet<string> descartadas, PC.Clasificador cl) =>
        new()
        {
            ModoEsInventario = BotonEsInventario,
            AlCambiarInventariable = (f, si) => Dispatcher.UIThread.Post(() =>
            {
                if (si) MarcarInventario(f);
                else MarcarServicios(f);
            }),
            D = d,
            YaIngresada = hechas.Contains(PC.Clave(d.ProveedorRut, d.Tipo, d.Folio)),
            Descartada = descartadas.Contains(PC.ClaveDescarte(d)) && !hechas.Contains(PC.Clave(d.ProveedorRut, d.Tipo, d.Folio)),
            Clase = cl.Clasificar(d.ProveedorRut, d.Giro,
                        _lineasArchivo.TryGetValue(d.Codigo, out var ls) ? ls.Select(x => x.Item2) : null),
        };

    /// Vuelve a clasificar todas las filas con la regla vigente y rearma la
    /// lista visible según si se están viendo las descartadas o las del grupo elegido.
    private void Pintar()
    {
        var hechas = PC.ClavesImportadas();
        var descartadas = PC.ClavesDescartadas();
        var cl = PC.Clasificador.Armar();
        for (int i = 0; i < _todos.Count; i++)
            _todos[i] = NuevaFila(_todos[i].D, hechas, descartadas, cl);
        Documentos.Clear();
        // The discarded view shows every discarded row whatever the group; otherwise only
        // non-discarded rows of the visible group are listed.
        foreach (var d in _todos.Where(d => VerDescartadas ? d.Descartada : !d.Descartada && d.Clase.Grupo == GrupoVisible))
            Documentos.Add(d);
        // These computed properties raise no change notice of their own, so any new derived
        // property shown in the view must be added here.
        foreach (var p in new[] { nameof(HayDocumentos), nameof(EnGrupoInventario), nameof(EnGrupoPorDecidir),
                                  nameof(EnGrupoServicios), nameof(TextoGrupoInventario), nameof(TextoGrupoPorDecidir),
                                  nameof(TextoGrupoServicios), nameof(HayFacturasCargadas), nameof(TextoGrupoDescartadas), nameof(HayDescartadas) })
            OnPropertyChanged(p);
    }

    /// Fuera del estado vacío: hay facturas cargadas.
    public bool HayFacturasCargadas => _todos.Count > 0;

    private static string Resumir(List<string> avisos)
    {
        // With no notices the summary is empty, not "Se omitieron: .".
        if (avisos.Count == 0) return "";
        int noComp = avisos.Count(a => a.Contains("no es una compra de la empresa"));
        int creditos = avisos.Count(a => a.Contains("nota de crédito"));
        // Only the uncounted notices are de-duplicated. For example, 2 "no es una compra" notices,
        // 1 credit note and 5 distinct others give "2 documento(s)… · 1 nota(s)… · three others ·
        // y 2 aviso(s) más".
        var otros = avisos.Where(a => !a.Contains("no es una compra de la empresa") && !a.Contains("nota de crédito")).Distinct().ToList();
        var partes = new List<string>();
        if (noComp > 0) partes.Add($"{noComp} documento(s) no son compras de la empresa");
        if (creditos > 0) partes.Add($"{creditos} nota(s) de crédito o débito (no suman stock)");
        partes.AddRange(otros.Take(3));
        if (otros.Count > 3) partes.Add($"y {otros.Count - 3} aviso(s) más");
        return "Se omitieron: " + string.Join(" · ", partes) + ".";
    }

    /// Hay un estado de la consulta con IA que mostrar.
    public bool HayIaEstado => IaEstado.Length > 0;

    /// Atajos de prueba que crean proveedor/producto: solo en pruebas.
    public bool MostrarProductosPrueba => !IngresoEsReal;

    /// El botón de limpiar: solo en pruebas y sin una confirmación de vaciado en curso.
    public bool MostrarLimpiar => !IngresoEsReal && !ConfirmandoVaciar;

    /// Solo disponible cuando no se está en modo directo.
    public bool PuedeActivarReal => !Directo;

    [RelayCommand]
    private void PedirActivarReal() => ConfirmandoReal = true;

    [RelayCommand]
    private void NoActivarReal() => ConfirmandoReal = false;
}
