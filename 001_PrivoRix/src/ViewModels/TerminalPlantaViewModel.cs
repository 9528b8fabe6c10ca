using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using TP = PrivoRix.Services.TerminalPlantaService;

namespace PrivoRix.ViewModels;

/// <summary>
/// La terminal de la planta: una pantalla grande donde cada persona se toca a sí misma, ve lo que
/// tiene en curso (sus tareas, sus controles de calidad, los papeles de la etapa) y empieza,
/// pausa o termina su trabajo. Si nadie la toca por un rato, vuelve sola a la lista de personas.
/// </summary>
public partial class TerminalPlantaViewModel : ViewModelBase, IEnVivo
{
    /// <summary>Tras este rato sin que nadie toque la pantalla, la terminal vuelve a la lista de personas.</summary>
    public static readonly TimeSpan Reposo = TimeSpan.FromSeconds(90);

    private readonly DispatcherTimer _reloj;
    private DateTime _ultimoToque = DateTime.Now;
    private TP.Trabajo? _trabajo;
    private TP.Control? _control;
    private long? _instruccionTarea;

    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "fabrica_tiempos", "fabrica_avance", "produccion_ordenes", "fabrica_inspecciones", "fabrica_paradas" };

    /// <summary>La lista no se rearma con una ventana abierta encima, para no perder lo que se está escribiendo.</summary>
    public bool PuedeRefrescarSolo => !HayModal;

    public TerminalPlantaViewModel()
    {
        Puestos = new List<OpcionPuesto> { new(null, "Todas las etapas") }
            .Concat(FabricaService.Etapas(true).Select(e => new OpcionPuesto(e.Id, e.Nombre))).ToList();
        _puestoSel = Puestos.FirstOrDefault(p => p.EtapaId == TP.Puesto) ?? Puestos[0];
        Cargar();
        _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _reloj.Tick += (_, _) => Tic();
        _reloj.Start();
    }

    // ─────────────────────────────── estado general ───────────────────────────────

    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _pantallaCompleta;
    [ObservableProperty] private string _escaneo = "";

    private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

    /// <summary>Cualquier toque o tecla: la cuenta del reposo vuelve a cero.</summary>
    public void Toque() => _ultimoToque = DateTime.Now;

    public void Detener() => _reloj.Stop();

    public void Reanudar()
    {
        if (_reloj.IsEnabled) return;
        _reloj.Start();
        Refrescar();
    }

    public void Refrescar()
    {
        if (Persona is null) Cargar(); else CargarPersona();
    }

    /// <summary>
    /// Every tick redraws the elapsed times; after <see cref="Reposo"/> without a touch, an open
    /// person (with no window on top) goes back to the list of people.
    /// </summary>
    private void Tic()
    {
        foreach (var p in Personas) p.Tick();
        if (Persona is not null && !HayModal && DateTime.Now - _ultimoToque > Reposo)
            Salir();
    }

    // ─────────────────────────────── el puesto ───────────────────────────────

    /// <summary>La etapa que atiende esta terminal (queda guardada en este equipo).</summary>
    public List<OpcionPuesto> Puestos { get; }
    [ObservableProperty] private OpcionPuesto? _puestoSel;

    partial void OnPuestoSelChanged(OpcionPuesto? value)
    {
        TP.Puesto = value?.EtapaId;
        if (Persona is null) Cargar(); else CargarPersona();
    }

    // ─────────────────────────────── las personas ───────────────────────────────

    public ObservableCollection<PersonaTerminalRow> Personas { get; } = new();
    [ObservableProperty] private PersonaTerminalRow? _persona;
    [ObservableProperty] private string _ausentesTxt = "";

    public bool SinPersona => Persona is null;
    public bool ConPersona => Persona is not null;

    partial void OnPersonaChanged(PersonaTerminalRow? value)
    {
        OnPropertyChanged(nameof(SinPersona));
        OnPropertyChanged(nameof(ConPersona));
    }

    [RelayCommand]
    private void Cargar()
    {
        try
        {
            Dictionary<long, string> fotos;
            using (var cn = Db.Open()) fotos = PersonalPlanta.FotosDeOperarios(cn);
            Personas.Clear();
            foreach (var p in TP.Personas())
                Personas.Add(new PersonaTerminalRow { P = p, Foto = PersonalPlanta.BitmapDe(p.OperarioId, fotos.GetValueOrDefault(p.OperarioId)) });
            var ausentes = TP.AusentesHoy();
            AusentesTxt = ausentes.Count == 0 ? "" : "Hoy no vienen: " + string.Join(", ", ausentes.Select(a => a.Nombre));
            if (Personas.Count == 0) Aviso("No hay operarios activos: créalos en Producción → Configurar fábrica.", false);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo leer la planta: " + ex.Message, true);
            Bitacora.Escribir("Terminal de planta", ex);
        }
    }

    /// <summary>Tocar a una persona abre lo suyo.</summary>
    public void Elegir(PersonaTerminalRow p)
    {
        Toque();
        Persona = p;
        Aviso("", false);
        CargarPersona();
    }

    /// <summary>Vuelve a la lista de personas (lo de la persona queda como está).</summary>
    [RelayCommand]
    private void Salir()
    {
        CerrarModales();
        Persona = null;
        _trabajo = null;
        Escaneo = "";
        Cargar();
    }

    // ─────────────────────────────── lo de la persona ───────────────────────────────

    public ObservableCollection<ColaTerminalRow> Cola { get; } = new();
    public ObservableCollection<TareaTerminalRow> Tareas { get; } = new();
    public ObservableCollection<ControlTerminalRow> Controles { get; } = new();
    public ObservableCollection<DocumentoTerminalRow> Documentos { get; } = new();

    [ObservableProperty] private bool _hayTrabajo;
    [ObservableProperty] private string _trabajoTitulo = "";
    [ObservableProperty] private string _trabajoDetalle = "";
    [ObservableProperty] private string _trabajoTiempo = "";
    [ObservableProperty] private string _trabajoObservaciones = "";
    [ObservableProperty] private string _faltaTxt = "";
    [ObservableProperty] private bool _hayParada;
    [ObservableProperty] private string _paradaTxt = "";
    [ObservableProperty] private bool _tieneMaquina;
    [ObservableProperty] private bool _sinCola;

    public bool SinTrabajo => !HayTrabajo;
    partial void OnHayTrabajoChanged(bool value) => OnPropertyChanged(nameof(SinTrabajo));

    /// <summary>
    /// The chosen person's current job (tasks, quality checks, papers, machine stop) and the
    /// queue of orders waiting at this terminal's stage, or at every stage when no station is set.
    /// </summary>
    private void CargarPersona()
    {
        if (Persona is not { } per) return;
        try
        {
            // Los datos de la persona se releen: puede haber empezado o terminado en otro lado.
            var fresca = TP.Personas().FirstOrDefault(x => x.OperarioId == per.P.OperarioId);
            if (fresca is not null && fresca != per.P)
            {
                Persona = new PersonaTerminalRow { P = fresca, Foto = per.Foto };
                per = Persona;
            }

            _trabajo = TP.TrabajoDe(per.P.OperarioId);
            HayTrabajo = _trabajo is not null;
            Tareas.Clear(); Controles.Clear(); Documentos.Clear();
            if (_trabajo is { } w)
            {
                TrabajoTitulo = $"N° {w.Numero} · {w.Etapa}";
                TrabajoDetalle = (w.Cliente.Length > 0 ? w.Cliente + " · " : "") + w.Resumen
                    + (w.Companeros.Count > 0 ? " · con " + string.Join(", ", w.Companeros) : "");
                var min = Math.Max(0, (DateTime.Now - w.Desde).TotalMinutes);
                TrabajoTiempo = "Lleva " + FabricaService.Duracion(min)
                    + (w.MinEstandar > 0 ? " · debería tomar " + FabricaService.Duracion(w.MinEstandar) : "");
                TrabajoObservaciones = w.Observaciones;
                Dictionary<long, (bool Texto, bool Foto)> instr;
                using (var cn = Db.Open()) instr = PerfilesFabricaService.ConInstruccion(cn);
                foreach (var t in w.Tareas)
                    Tareas.Add(new TareaTerminalRow { T = t, ConInstruccion = instr.TryGetValue(t.TareaId, out var i) && (i.Texto || i.Foto) });
                foreach (var c in w.Controles) Controles.Add(new ControlTerminalRow { C = c });
                var falta = TP.FaltaParaTerminar(w);
                FaltaTxt = falta.Count == 0 ? "" : "Falta: " + string.Join(" · ", falta);
                TieneMaquina = w.CentroId is not null;
                HayParada = w.ParadaAbierta is not null;
                ParadaTxt = w.ParadaAbierta is { } pa ? $"{w.Centro} detenida desde las {pa.Inicio:HH:mm}: {pa.Motivo}" : "";
                CargarDocumentos(w);
            }
            else
            {
                TrabajoTitulo = "Sin trabajo en curso";
                TrabajoDetalle = "Elige una orden de la lista o escanea su hoja.";
                TrabajoTiempo = TrabajoObservaciones = FaltaTxt = ParadaTxt = "";
                HayParada = TieneMaquina = false;
            }
            CargarCola(per);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo leer lo de " + per.Nombre + ": " + ex.Message, true);
            Bitacora.Escribir("Terminal de planta", ex);
        }
    }

    private void CargarCola(PersonaTerminalRow per)
    {
        Cola.Clear();
        Dictionary<(long, long), HabilidadesService.Habilidad> hab;
        HashSet<long> exigen;
        using (var cn = Db.Open())
        {
            hab = HabilidadesService.Habilidades(cn);
            exigen = FabricaService.Etapas(cn, true).Where(e => HabilidadesService.Exige(cn, e.Id)).Select(e => e.Id).ToHashSet();
        }
        foreach (var c in TP.Cola(PuestoSel?.EtapaId).Take(60))
        {
            var nivel = hab.TryGetValue((per.P.OperarioId, c.EtapaId), out var h) ? h.Vigente(DateTime.Today) : 0;
            var exige = exigen.Contains(c.EtapaId);
            Cola.Add(new ColaTerminalRow
            {
                C = c,
                EsMia = _trabajo is { } w && w.OrdenId == c.OrdenId && w.EtapaId == c.EtapaId,
                Habilidad = nivel > 0 ? HabilidadesService.Niveles[Math.Clamp(nivel, 0, 3)] : exige ? "No habilitado" : "",
                HabilidadFg = nivel >= 2 ? Paleta.Verde : nivel == 1 ? Paleta.Ambar : Paleta.Rojo,
            });
        }
        SinCola = Cola.Count == 0;
    }

    private void CargarDocumentos(TP.Trabajo w)
    {
        List<long> productos;
        using (var cn = Db.Open())
            productos = Db.Query(cn, "SELECT DISTINCT producto_id FROM produccion_ordenes_detalle WHERE orden_id = $o AND producto_id IS NOT NULL", ("$o", w.OrdenId))
                .Select(r => Convert.ToInt64(r["producto_id"])).ToList();
        foreach (var (doc, revisionId, numero) in DocumentosService.VigentesPara(w.EtapaId, productos))
            Documentos.Add(new DocumentoTerminalRow { Texto = $"{doc.Codigo} · {doc.Titulo} (rev. {numero})", RevisionId = revisionId });
    }

    // ─────────────────────────────── empezar, pausar, terminar ───────────────────────────────

    /// <summary>Empieza (o se suma a) la etapa de una orden de la lista.</summary>
    public void Empezar(ColaTerminalRow c)
    {
        if (Persona is not { } per) return;
        if (!c.PuedeEmpezar) return;
        var (error, avisos) = TP.Empezar(per.P.OperarioId, c.C.OrdenId, c.C.EtapaId);
        if (error is not null) { Aviso(error, true); return; }
        Aviso($"{per.Nombre} empezó {c.Etapa} de la orden {c.Numero}." + (avisos.Count > 0 ? " " + string.Join(" ", avisos) : ""), false);
        CargarPersona();
    }

    /// <summary>Lo escaneado (el número de la hoja de la orden) empieza esa orden en la etapa de la lista.</summary>
    [RelayCommand]
    private void Escanear()
    {
        var leido = Escaneo.Trim();
        Escaneo = "";
        if (leido.Length == 0) return;
        if (Persona is null) { Aviso("Primero tócate en la lista de personas.", true); return; }
        var c = TP.Escaneada(leido, Cola.Select(x => x.C));
        if (c is null) { Aviso($"La orden «{leido}» no está esperando en esta etapa.", true); return; }
        Empezar(Cola.First(x => x.C == c));
    }

    [RelayCommand]
    private void Pausar()
    {
        if (Persona is not { } per) return;
        var err = TP.Pausar(per.P.OperarioId);
        if (err is not null) { Aviso(err, true); return; }
        Aviso("En pausa: el reloj se detuvo.", false);
        CargarPersona();
    }

    [RelayCommand]
    private void Terminar()
    {
        if (_trabajo is not { } w) return;
        var falta = TP.FaltaParaTerminar(w);
        if (falta.Count > 0) { Aviso("Antes de terminar: " + string.Join(", ", falta) + ".", true); return; }
        var (error, mensaje) = TP.TerminarEtapa(w.OrdenId, w.EtapaId);
        if (error is not null) { Aviso(error, true); return; }
        Aviso($"{w.Etapa} terminada en la orden N° {w.Numero}. {mensaje}", false);
        CargarPersona();
    }

    // ─────────────────────────────── tareas e instrucciones ───────────────────────────────

    /// <summary>Marca (o desmarca) una tarea del checklist de la etapa.</summary>
    public void TocarTarea(TareaTerminalRow t)
    {
        if (_trabajo is not { } w || Persona is not { } per || !t.Tocable) return;
        var err = PerfilesFabricaService.Marcar(w.OrdenId, t.T.TareaId, !t.Hecha, per.P.OperarioId);
        if (err is not null) { Aviso(err, true); return; }
        CargarPersona();
    }

    [ObservableProperty] private bool _instruccionAbierta;
    [ObservableProperty] private string _instruccionTitulo = "";
    [ObservableProperty] private string _instruccionTexto = "";
    [ObservableProperty] private Bitmap? _instruccionFoto;

    public void VerInstruccion(TareaTerminalRow t)
    {
        var (texto, foto) = PerfilesFabricaService.InstruccionDe(t.T.TareaId);
        _instruccionTarea = t.T.TareaId;
        InstruccionTitulo = t.Nombre;
        InstruccionTexto = texto.Length > 0 ? texto : "Esta tarea no tiene instrucción escrita.";
        InstruccionFoto = foto is { Length: > 0 } ? new Bitmap(new System.IO.MemoryStream(foto)) : null;
        InstruccionAbierta = true;
    }

    [RelayCommand] private void CerrarInstruccion() { InstruccionAbierta = false; _instruccionTarea = null; }

    // ─────────────────────────────── controles de calidad ───────────────────────────────

    [ObservableProperty] private bool _controlAbierto;
    [ObservableProperty] private string _controlTitulo = "";
    [ObservableProperty] private string _controlRango = "";
    [ObservableProperty] private bool _controlEsMedida;
    [ObservableProperty] private string _controlValor = "";
    [ObservableProperty] private string _controlError = "";

    public bool ControlEsSiNo => !ControlEsMedida;
    partial void OnControlEsMedidaChanged(bool value) => OnPropertyChanged(nameof(ControlEsSiNo));

    public void AbrirControl(ControlTerminalRow c)
    {
        _control = c.C;
        ControlTitulo = c.Nombre;
        ControlRango = c.Rango;
        ControlEsMedida = c.C.Punto.EsMedida;
        ControlValor = "";
        ControlError = "";
        ControlAbierto = true;
    }

    /// <summary>Anota el control: con la medida escrita o con «Cumple» / «No cumple» (parámetro "si" / "no").</summary>
    [RelayCommand]
    private void AnotarControl(string? siNo)
    {
        if (_control is not { } c || _trabajo is not { } w || Persona is not { } per) return;
        double? valor = null;
        bool? bien = null;
        if (c.Punto.EsMedida)
        {
            if (!InvComun.LeerNumero(ControlValor, out var v)) { ControlError = "Escribe la medida como número."; return; }
            valor = v;
        }
        else if (siNo is "si" or "no") bien = siNo == "si";
        else { ControlError = "Elige si cumple o no."; return; }
        var (aprobado, error, avisos) = CalidadService.InspeccionarYRevisar(w.OrdenId, c.Punto.Id, valor, bien, "", per.P.OperarioId);
        if (error is not null) { ControlError = error; return; }
        ControlAbierto = false;
        Aviso((aprobado ? "Control aprobado." : "Control rechazado: avisa al supervisor.") + (avisos.Count > 0 ? " " + string.Join(" ", avisos) : ""), !aprobado);
        CargarPersona();
    }

    [RelayCommand] private void CerrarControl() => ControlAbierto = false;

    // ─────────────────────────────── paradas de la máquina ───────────────────────────────

    public IReadOnlyList<string> MotivosParada => IndustriaService.MotivosParada;
    [ObservableProperty] private bool _paradaAbierta;

    [RelayCommand]
    private void AbrirParada()
    {
        if (_trabajo?.CentroId is null) { Aviso("Esta etapa no tiene una máquina asignada.", true); return; }
        ParadaAbierta = true;
    }

    /// <summary>La máquina se detuvo por este motivo.</summary>
    public void MarcarParada(string motivo)
    {
        if (_trabajo?.CentroId is not long centro) return;
        var err = TP.Parada(centro, motivo, Persona is { } p ? "Avisado por " + p.Nombre + " desde la terminal." : "");
        ParadaAbierta = false;
        if (err is not null) { Aviso(err, true); return; }
        Aviso("Parada anotada: " + motivo + ".", false);
        CargarPersona();
    }

    [RelayCommand]
    private void VolvioLaMaquina()
    {
        if (_trabajo?.ParadaAbierta is not { } pa) return;
        var err = TP.VolvioLaMaquina(pa.Id);
        if (err is not null) { Aviso(err, true); return; }
        Aviso("La máquina volvió a andar.", false);
        CargarPersona();
    }

    [RelayCommand] private void CerrarParada() => ParadaAbierta = false;

    // ─────────────────────────────── avisar un problema ───────────────────────────────

    public IReadOnlyList<string> MotivosProblema => CalidadService.MotivosTipicos;
    [ObservableProperty] private bool _problemaAbierto;
    [ObservableProperty] private string _problemaMotivo = "";
    [ObservableProperty] private string _problemaDetalle = "";
    [ObservableProperty] private string _problemaCantidad = "";
    [ObservableProperty] private string _problemaError = "";

    [RelayCommand]
    private void AbrirProblema()
    {
        if (_trabajo is null) return;
        ProblemaMotivo = ProblemaDetalle = ProblemaCantidad = ProblemaError = "";
        ProblemaAbierto = true;
    }

    public void ElegirMotivoProblema(string motivo) => ProblemaMotivo = motivo;

    [RelayCommand]
    private void GuardarProblema()
    {
        if (_trabajo is not { } w) return;
        if (ProblemaMotivo.Trim().Length == 0) { ProblemaError = "Elige qué pasó."; return; }
        double cantidad = 0;
        if (ProblemaCantidad.Trim().Length > 0 && !InvComun.LeerNumero(ProblemaCantidad, out cantidad))
        { ProblemaError = "La cantidad debe ser un número."; return; }
        var err = TP.Problema(w, ProblemaMotivo, ProblemaDetalle, cantidad, Persona?.Nombre ?? "");
        if (err is not null) { ProblemaError = err; return; }
        ProblemaAbierto = false;
        Aviso("Problema avisado: le llega a calidad como no conformidad.", false);
    }

    [RelayCommand] private void CerrarProblema() => ProblemaAbierto = false;

    // ─────────────────────────────── avisar un riesgo ───────────────────────────────

    /// <summary>Lo que se puede avisar de seguridad desde la planta (sin accidentes: esos los anota el supervisor).</summary>
    public IReadOnlyList<string> TiposRiesgo { get; } = new[] { "Condición insegura", "Casi accidente" };
    [ObservableProperty] private bool _riesgoAbierto;
    [ObservableProperty] private string _riesgoTipo = "";
    [ObservableProperty] private string _riesgoDetalle = "";
    [ObservableProperty] private string _riesgoError = "";

    [RelayCommand]
    private void AbrirRiesgo()
    {
        RiesgoTipo = RiesgoDetalle = RiesgoError = "";
        RiesgoAbierto = true;
    }

    public void ElegirTipoRiesgo(string tipo) => RiesgoTipo = tipo;

    [RelayCommand]
    private void GuardarRiesgo()
    {
        var codigo = RiesgoTipo switch
        {
            "Casi accidente" => EnergiaSeguridadService.CasiAccidente,
            "Condición insegura" => EnergiaSeguridadService.CondicionInsegura,
            _ => "",
        };
        if (codigo.Length == 0) { RiesgoError = "Elige qué quieres avisar."; return; }
        var (_, err) = EnergiaSeguridadService.GuardarIncidente(null, DateTime.Today, codigo, _trabajo?.CentroId,
            _trabajo?.Etapa ?? PuestoSel?.Nombre ?? "", Persona?.Nombre ?? "", RiesgoDetalle, "", "", 0, Persona?.Nombre ?? "");
        if (err is not null) { RiesgoError = err; return; }
        RiesgoAbierto = false;
        Aviso("Aviso de seguridad anotado. Gracias: así se evita el próximo accidente.", false);
    }

    [RelayCommand] private void CerrarRiesgo() => RiesgoAbierto = false;

    // ─────────────────────────────── los papeles ───────────────────────────────

    /// <summary>Abre la revisión vigente del documento con el programa del equipo.</summary>
    public void AbrirDocumento(DocumentoTerminalRow d)
    {
        try
        {
            var ruta = DocumentosService.Exportar(d.RevisionId);
            if (string.IsNullOrEmpty(ruta)) { Aviso("No se pudo abrir el documento.", true); return; }
            Plataforma.AbrirEnSistema(ruta);
        }
        catch (Exception ex)
        {
            Aviso("No se pudo abrir el documento: " + ex.Message, true);
        }
    }

    // ─────────────────────────────── ventanas encima ───────────────────────────────

    public bool HayModal => InstruccionAbierta || ControlAbierto || ParadaAbierta || ProblemaAbierto || RiesgoAbierto;

    partial void OnInstruccionAbiertaChanged(bool value) => OnPropertyChanged(nameof(HayModal));
    partial void OnControlAbiertoChanged(bool value) => OnPropertyChanged(nameof(HayModal));
    partial void OnParadaAbiertaChanged(bool value) => OnPropertyChanged(nameof(HayModal));
    partial void OnProblemaAbiertoChanged(bool value) => OnPropertyChanged(nameof(HayModal));
    partial void OnRiesgoAbiertoChanged(bool value) => OnPropertyChanged(nameof(HayModal));

    private void CerrarModales()
    {
        InstruccionAbierta = ControlAbierto = ParadaAbierta = ProblemaAbierto = RiesgoAbierto = false;
    }

    /// <summary>Escape cierra la ventana de encima; sin ventana, vuelve a la lista de personas.</summary>
    public void Escape()
    {
        if (InstruccionAbierta) InstruccionAbierta = false;
        else if (ControlAbierto) ControlAbierto = false;
        else if (ParadaAbierta) ParadaAbierta = false;
        else if (ProblemaAbierto) ProblemaAbierto = false;
        else if (RiesgoAbierto) RiesgoAbierto = false;
        else if (Persona is not null) Salir();
    }

    [RelayCommand] private void AlternarPantallaCompleta() => PantallaCompleta = !PantallaCompleta;
}
