/*
 * Backs a screen that lists work centers, assigns each production stage to a center and creates or
 * edits centers in one modal. Cargar rebuilds three collections from the database: the center
 * rows, the stage rows with their combo options, and the weekly capacity summary. It runs on
 * construction and after each save or delete. Nuevo and Editar fill the form and set _id, where
 * null means create; Abrir then opens the modal, and Guardar and Eliminar act on _id. Stage rows
 * call CambiarCentro when their center changes, which saves the assignment and rebuilds only the
 * center rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Paso --fabrica-nivel4-centros: los centros de trabajo — las máquinas y los puestos.
/// El operario elige el centro de la etapa en la orden; las paradas y las mantenciones
/// heredan el centro de ahí. Una etapa sin centro queda «genérica»: sigue a un
/// operario del grupo, como siempre. Un único modal para crear y editar.
/// </summary>
public partial class CentrosTrabajoViewModel : ViewModelBase
{
    /// <summary>
    /// The "no center" option has Id 0; CambiarCentro sends null to the service for any option
    /// whose Id is not positive.
    /// </summary>
    private static readonly ComboItem SinCentro = new(0, "— Sin centro —");
    public ObservableCollection<CentroRow> Centros { get; } = new();
    public ObservableCollection<EtapaCentroRow> Etapas { get; } = new();
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;
    public ObservableCollection<NumeroPlantaRow> Resumen { get; } = new();

    /// <summary>
    /// Palette for new centers: Nuevo picks by Centros.Count modulo 8, so with 10 existing centers
    /// it takes the third color.
    /// </summary>
    public IReadOnlyList<string> Colores { get; } =
        new[] { "#2E86C1", "#D35400", "#27AE60", "#8E44AD", "#C0392B", "#16A085", "#B7950B", "#5D6D7E" };

    public IReadOnlyList<ComboItemTexto> Tipos { get; } = IndustriaService.TiposCentro
        .Select(t => new ComboItemTexto(t.Tipo, t.Nombre)).ToList();

    // El formulario.
    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private ComboItemTexto? _tipo;
    [ObservableProperty] private string _horasTxt = "8";
    [ObservableProperty] private string _diasTxt = "5";
    [ObservableProperty] private string _costoTxt = "";
    [ObservableProperty] private string _color = "#2E86C1";
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private string _error = "";
    /// <summary>«Externo»: lo que demoran y cuestan los procesos de afuera.</summary>
    public List<string> Proveedores { get; private set; } = new();
    [ObservableProperty] private string _proveedorExt = "";
    [ObservableProperty] private string _costoExtTxt = "";
    [ObservableProperty] private string _diasExtTxt = "";
    /// <summary>
    /// Id of the center in the form, or null while creating; Titulo, Existe and Eliminar depend on
    /// it, and Guardar passes it to the service.
    /// </summary>
    private long? _id;

    public CentrosTrabajoViewModel() => Cargar();
    public bool PuedeEditar => Session.HasPerm("fab_config");

    public bool SinCentros => Centros.Count == 0;
    public bool EsExterno => Tipo?.Valor == "EXTERNO";
    public string Titulo => _id.HasValue ? $"Centro «{Nombre}»" : "Nuevo centro de trabajo";
    public bool Existe => _id.HasValue;
    public IBrush Muestra => IconoEtapaGeo.Pincel(Color, 1);

    /// <summary>
    /// EsExterno and Muestra are computed from Tipo and Color, so they need explicit change
    /// notification.
    /// </summary>
    partial void OnTipoChanged(ComboItemTexto? value) => OnPropertyChanged(nameof(EsExterno));
    partial void OnColorChanged(string value) => OnPropertyChanged(nameof(Muestra));

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    private void Cargar()
    {
        Centros.Clear();
        Etapas.Clear();
        using var c = Db.Open();
        var etapas = FabricaService.Etapas(c, soloActivas: false);
        // Maps stage id to center id; a stage with no entry has no center.
        var de = IndustriaService.CentroDeEtapas(c);
        var todos = IndustriaService.Centros(c, false);
        // Each center lists the names of its stages, inactive stages included, because etapas was
        // loaded with soloActivas false.
        foreach (var ce in todos)
            Centros.Add(new CentroRow
            {
                C = ce,
                Etapas = etapas.Where(e => de.TryGetValue(e.Id, out var x) && x == ce.Id).Select(e => e.Nombre).ToList()
            });
        var opciones = new List<ComboItem> { SinCentro };
        // Only active centers are offered, so a stage assigned to an inactive center finds no
        // matching option and shows SinCentro.
        opciones.AddRange(todos.Where(c => c.Activo).Select(c => new ComboItem(c.Id, c.Nombre)));
        foreach (var e in etapas)
        {
            var r = new EtapaCentroRow(CambiarCentro) { E = e, Opciones = opciones };
            r.Centro = opciones.FirstOrDefault(o => de.TryGetValue(e.Id, out var x) && o.Id == x) ?? SinCentro;
            r.Listo();
            Etapas.Add(r);
        }
        // SinCentros is computed from Centros.Count and gets no automatic notification.
        OnPropertyChanged(nameof(SinCentros));
        // El resumen: cuánto cabe cada semana.
        Resumen.Clear();
        var activos = todos.Where(c => c.Activo).ToList();
        void Num(string v, string t, string icono, string col) => Resumen.Add(new NumeroPlantaRow
            { Valor = v, Texto = t, IconoKey = icono, Color = IconoEtapaGeo.Pincel(col, 1), Fondo = IconoEtapaGeo.Pincel(col, 0.16) });
        Num(activos.Count(c => c.Tipo == "MAQUINA").ToString(), "máquinas", "IconOpciones", "#E67E22");
        Num(activos.Count(c => c.Tipo == "PUESTO").ToString(), "puestos de trabajo", "IconPersonasLista", "#2E86C1");
        Num(activos.Count(c => c.EsExterno).ToString(), "servicios de afuera", "IconCamion", "#8E44AD");
        // External centers are left out of the hours total because Guardar forces them to 24 hours
        // and 7 days; for example, two centers with 40 and 80 weekly hours show "120 h".
        Num(activos.Where(c => !c.EsExterno).Sum(c => c.HorasSemana).ToString("#,##0", InvComun.Cl) + " h", "disponibles por semana", "IconReloj", "#27AE60");
    }

    /// <summary>Cambiar el centro de una etapa es asignar, no es editar — pero pide
    /// el mismo permiso, porque maneja la capacidad del taller.</summary>
    private void CambiarCentro(EtapaCentroRow r)
    {
        // Assigning needs the same permission as editing.
        if (!PuedeEditar) { Aviso("Asignar centros pide el permiso «Configurar etapas y operarios».", true); return; }
        long etapa = r.E.Id;
        string? err = IndustriaService.AsignarCentro(etapa, r.Centro is { Id: > 0 } c ? c.Id : null);
        // The message reports the error if there is one, but the center rows are refreshed either
        // way.
        Aviso(err == null ? $"«{r.Nombre}» se hace en {(r.Centro is { Id: > 0 } ca ? ca.Nombre : "ningún centro")}." : err,
              err != null);
        // Solo se refrescan las etapas de cada centro — sin recargar la lista de etapas.
        var etapas = FabricaService.Etapas(soloActivas: false);
        using var d = Db.Open();
        var de = IndustriaService.CentroDeEtapas(d);
        // The rows are copied before clearing so each center's data C is reused without rereading
        // centers. Only the stage name lists are recomputed, and the stage rows are left
        // untouched, so the changed combo keeps its selection.
        var copia = Centros.ToList();
        Centros.Clear();
        foreach (var fila in copia)
            Centros.Add(new CentroRow
            {
                C = fila.C,
                Etapas = etapas.Where(e => de.TryGetValue(e.Id, out var x) && x == fila.C.Id).Select(e => e.Nombre).ToList()
            });
    }

    [RelayCommand]
    private void Nuevo()
    {
        if (!PuedeEditar) { Aviso("Crear centros pide el permiso «Configurar etapas y operarios».", true); return; }
        _id = null;
        Nombre = "";
        Tipo = Tipos[0];
        HorasTxt = "8";
        DiasTxt = "5";
        CostoTxt = "";
        Color = Colores[Centros.Count % Colores.Count];
        Activo = true;
        ProveedorExt = "";
        CostoExtTxt = "";
        DiasExtTxt = "";
        Abrir();
    }

    /// <summary>Llamado desde la fila.</summary>
    public void Editar(CentroRow r)
    {
        if (!PuedeEditar) { Aviso("Editar centros pide el permiso «Configurar etapas y operarios».", true); return; }
        _id = r.C.Id;
        Nombre = r.C.Nombre;
        // Falls back to the first type when the stored type matches none in Tipos.
        Tipo = Tipos.FirstOrDefault(t => t.Valor == r.C.Tipo) ?? Tipos[0];
        HorasTxt = r.C.HorasDia.ToString("0.##", InvComun.Cl);
        DiasTxt = r.C.DiasSemana.ToString();
        Color = r.C.Color;
        Activo = r.C.Activo;
        // Zero costs and days show as empty, which Guardar reads back as 0.
        CostoTxt = r.C.CostoHora > 0 ? r.C.CostoHora.ToString("0.##", InvComun.Cl) : "";
        ProveedorExt = r.C.Proveedor;
        CostoExtTxt = r.C.CostoExterno > 0 ? r.C.CostoExterno.ToString("0", InvComun.Cl) : "";
        DiasExtTxt = r.C.DiasExterno > 0 ? r.C.DiasExterno.ToString() : "";
        Abrir();
    }

    private void Abrir()
    {
        // The supplier list is reloaded on every opening, so suppliers added elsewhere appear
        // without reloading the screen.
        Proveedores = SubcontratosService.NombresProveedores();
        OnPropertyChanged(nameof(Proveedores));
        Error = "";
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(Existe));
        ModalAbierto = true;
    }

    [RelayCommand]
    private void ElegirColor(string? c) { if (c != null) Color = c; }

    [RelayCommand]
    private void Guardar()
    {
        // Checks run in order; the first failure sets Error, returns, and leaves the modal open.
        if (!InvComun.LeerNumero(HorasTxt, out var h))
        { Error = "Las horas por día deben ser un número (ej.: 8 o 16 si hay dos turnos)."; return; }
        // Days are only checked to be an integer here.
        if (!int.TryParse(DiasTxt.Trim(), out var dias))
        { Error = "Los días por semana deben ser un número entero (1 a 7)."; return; }
        double costo = 0;
        if (CostoTxt.Trim().Length > 0 && !InvComun.LeerNumero(CostoTxt, out costo))
        { Error = "El costo por hora debe ser un número."; return; }
        double extCosto = 0;
        int extDias = 0;
        long? proveedor = null;
        if (EsExterno)
        {
            // An empty external cost stays 0; a negative or unparsable value is rejected.
            if (CostoExtTxt.Trim().Length > 0 && (!InvComun.LeerNumero(CostoExtTxt, out extCosto) || extCosto < 0))
            { Error = "El costo por envío debe ser un número mayor o igual a 0."; return; }
            if (DiasExtTxt.Trim().Length > 0 && !int.TryParse(DiasExtTxt.Trim(), out extDias))
            { Error = "Los días que demora deben ser un número entero."; return; }
            // A typed supplier name must resolve to an existing supplier id; an empty name leaves
            // proveedor null.
            if (ProveedorExt.Trim().Length > 0)
            {
                using var c0 = Db.Open();
                proveedor = SubcontratosService.ProveedorPorNombre(c0, ProveedorExt);
                if (proveedor == null)
                { Error = $"«{ProveedorExt.Trim()}» no está en tus proveedores: elígelo de la lista o créalo en Compras → Proveedores."; return; }
            }
            // External centers are stored as 24 hours a day, 7 days a week with zero hourly cost,
            // whatever the form fields hold.
            h = 24;
            dias = 7;
            costo = 0;
        }
        // A null Tipo is saved as "MAQUINA".
        var (id, err) = IndustriaService.GuardarCentro(_id, Nombre, Tipo?.Valor ?? "MAQUINA",
                                                       h, dias, costo, Color, Activo);
        if (err != null) { Error = err; return; }
        // External data is saved only after GuardarCentro returned no error, using the id it
        // returned.
        if (EsExterno && IndustriaService.GuardarDatosExternos(id, proveedor, extCosto, extDias) is { } errExt)
        { Error = errExt; return; }
        ModalAbierto = false;
        // Reload before the notice so the lists and summary reflect the saved center.
        Cargar();
        Aviso($"«{Nombre.Trim()}» guardado.", false);
    }

    [RelayCommand]
    private void Eliminar()
    {
        // Does nothing while creating, since there is no id to delete.
        if (_id is not long id) return;
        var (inactivado, err) = IndustriaService.EliminarCentro(id);
        if (err != null) { Error = err; return; }
        ModalAbierto = false;
        Cargar();
        // The inactivado flag from the service picks between the "became inactive" and "deleted"
        // messages.
        Aviso(inactivado ? $"«{Nombre.Trim()}» tiene paradas o mantenciones: quedó inactivo (su historia se conserva)."
                         : $"«{Nombre.Trim()}» eliminado.", false);
    }

    [RelayCommand]
    private void Cerrar() => ModalAbierto = false;
}
