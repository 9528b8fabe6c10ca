using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>El plan de la planta: en qué orden trabajar lo pendiente, quién se atrasa y si la planta da para más.
/// Se recalcula cuando cambia la BD (<see cref="IEnVivo"/>), cuando se elige otro horizonte o cuando se mueve una orden.</summary>
public partial class ProgramacionPlantaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Las tablas que mira el plan; si cambian, se actualiza solo (<see cref="IEnVivo"/>).</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        { "produccion_ordenes", "fabrica_avance", "fabrica_tiempos", "fabrica_etapas", "fabrica_centros" };

    [ObservableProperty] private IndustriaService.Programa? _programa;
    [ObservableProperty] private double _pxHora = 14;   // cambia con el zoom
    [ObservableProperty] private Grafico? _graficoCarga;
    [ObservableProperty] private int _horizonte = 7;
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<OrdenAtrasadaRow> _atrasadas = new();
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<CargaRow> _cargas = new();

    /// Si ya se arrastró algún orden — da el botón de restablecer.
    [ObservableProperty] private bool _haySecuencia;

    public ProgramacionPlantaViewModel()
    {
        Calcular();
    }

    partial void OnHorizonteChanged(int value) => Calcular();

    /// Se refresca solo cuando lo mira y cambia la BD.
    public bool PuedeRefrescarSolo => true;

    /// Recalcula cuando cambia lo que se mira.
    public void Refrescar() => Calcular();

    public bool HayAtrasadas => Atrasadas.Count > 0;
    public bool SinCentros => IndustriaService.Centros(soloActivos: true).Count == 0;

    [RelayCommand]
    private void Zoom(string? f)
    {
        // The factor is parsed with invariant culture so "1.25" works whatever the regional
        // setting; the result stays between 3 and 60 pixels per hour, and unparseable input leaves
        // the zoom unchanged.
        if (double.TryParse(f, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) PxHora = Math.Clamp(PxHora * v, 3, 60);
    }

    /// <summary>
    /// Setting Horizonte triggers OnHorizonteChanged, which recalculates; choosing the same value
    /// again does not recalculate.
    /// </summary>
    [RelayCommand] private void Elegir(string? dias) { if (int.TryParse(dias, out var d)) Horizonte = d; }

    /// Recalcula el plan, las órdenes atrasadas y la carga contra capacidad del horizonte elegido.
    [RelayCommand]
    private void Calcular()
    {
        try
        {
            var p = IndustriaService.Programar();
            Programa = p;

            var atras = new System.Collections.Generic.List<OrdenAtrasadaRow>();
            // An order is late when its last block ends after its commitment; commitment and
            // client are read from the first block, so all blocks of one order are taken to carry
            // the same values. Late orders are listed earliest commitment first.
            foreach (var g in p.Bloques.GroupBy(b => b.OrdenId)
                                       .Where(g => g.Max(b => b.Fin) > g.First().Compromiso)
                                       .OrderBy(g => g.First().Compromiso))
            {
                var termina = g.Max(b => b.Fin);
                var comp = g.First().Compromiso;
                atras.Add(new OrdenAtrasadaRow
                {
                    Numero = g.First().Numero, Cliente = g.First().Cliente,
                    Compromiso = comp.ToString("dd-MM HH:mm"), Terminaria = termina.ToString("dd-MM HH:mm"),
                    Atraso = Services.FabricaService.Duracion((termina - comp).TotalMinutes),
                });
            }

            var hoy = DateTime.Today;
            // The horizon counts today as day one: with Horizonte = 7 the range runs from today to
            // today plus 6 days.
            var cargaC = IndustriaService.CargaContraCapacidad(hoy, hoy.AddDays(Horizonte - 1));
            // The collections are replaced rather than cleared so the view rebinds once, and only
            // after the whole calculation has succeeded.
            Atrasadas = new System.Collections.ObjectModel.ObservableCollection<OrdenAtrasadaRow>(atras);
            Cargas = new System.Collections.ObjectModel.ObservableCollection<CargaRow>(
                cargaC.Select(c => new CargaRow { C = c }));

            GraficoCarga = new Grafico
            {
                Tipo = TipoGrafico.BarrasAgrupadas,
                Titulo = "Carga contra capacidad",
                Subtitulo = $"Horas de trabajo comprometidas para los próximos {Horizonte} días",
                EsMoneda = false,
                Sufijo = " h",
                Etiquetas = cargaC.Select(c => c.Fila).ToList(),
                LeyendaAbajo = true,
                Series =
                {
                    new SerieGrafico { Nombre = "Carga", Color = "#D35400", Valores = cargaC.Select(c => c.HorasCarga).ToList() },
                    new SerieGrafico { Nombre = "Capacidad", Color = "#0078D4", Valores = cargaC.Select(c => c.HorasCapacidad).ToList() },
                },
            };
            // Uso above 100 means workload exceeds capacity for that row; exactly 100 does not
            // count as a bottleneck.
            var cuellos = cargaC.Where(c => c.Uso > 100).Select(c => c.Fila).ToList();
            int ordSem = p.Bloques.Select(b => b.OrdenId).Distinct().Count();
            Resumen = $"{ordSem} orden(es) pendientes programadas · {p.OrdenesAtrasadas} no alcanzan su compromiso"
                      + (p.SinEstandar > 0 ? $" · {p.SinEstandar} etapa(s) sin tiempo estándar (se supuso 1 hora)" : "")
                      + (cuellos.Any() ? $" · Cuello de botella: {string.Join(", ", cuellos)}" : "");

            // The format-change part is added only when there was at least one change or some
            // saving, so plans without formats keep the summary short.
            if (p.Cambios > 0 || p.MinAhorrados > 0)
            {
                Resumen += $" · {p.Cambios} cambio(s) de formato ({Services.FabricaService.Duracion(p.MinPreparacion)} de preparación)"
                           + (p.MinAhorrados > 0
                               ? $"; se ahorran {Services.FabricaService.Duracion(p.MinAhorrados)} por seguir con el mismo formato"
                               : "");
            }

            HaySecuencia = p.ConSecuencia;
            // HayAtrasadas and SinCentros are computed properties with no backing field, so the
            // view is told explicitly after each recalculation.
            OnPropertyChanged(nameof(HayAtrasadas));
            OnPropertyChanged(nameof(SinCentros));
            Estado = "";
        }
        catch (Exception ex)
        {
            // On failure the previous plan, rows and chart stay on screen; only the status shows
            // the error.
            Estado = "No se pudo programar: " + ex.Message;
        }
    }

    /// Quién puede cambiar el orden — planner y planta.
    public bool PuedeOrdenar => Services.Session.HasPerm("fab_planta") || Services.Session.HasPerm("fab_config");

    /// Mueve la orden antes de otra, o después de otra si sólo se indica esa; el servicio valida el movimiento.
    public void Mover(long ordenId, long? antesDe, long? despuesDe)
    {
        if (!PuedeOrdenar) { Estado = "Cambiar el orden pide el permiso de la planta."; return; }

        // Only a "despuesDe" target with no "antesDe" goes to MoverDespues; every other
        // combination, including both null, goes to Mover with antesDe as given.
        string? err = antesDe == null && despuesDe != null
            ? SecuenciaService.MoverDespues(ordenId, despuesDe.Value)
            : SecuenciaService.Mover(ordenId, antesDe);
        if (err != null) { Estado = err; return; }
        // Recalculating clears Estado on success, so it is cleared again after Calcular to drop
        // any old message.
        Calcular();  // la secuencia ya se guardó; se recalcula el plan
        Estado = "";
    }

    [RelayCommand]
    private void Restablecer()
    {
        SecuenciaService.Restablecer();
        Calcular();
    }

    // -------- agrupar por formato --------

    [ObservableProperty] private bool _agruparAbierto;
    [ObservableProperty] private string _agruparAntes = "";
    [ObservableProperty] private string _agruparDespues = "";
    [ObservableProperty] private string _agruparLectura = "";
    [ObservableProperty] private bool _agruparMejora;
    [ObservableProperty] private string _ventanaTxt = 3.ToString();
    /// Lo que se vio al apretar — la ventana que se eligió después no se aplica, es para el próximo.
    private SecuenciaService.Propuesta? _propuesta;

    /// Texto de un resultado — el antes y el después se leen igual de una vez.
    private static string Txt(SecuenciaService.Resultado r)
        => $"{r.Cambios} cambio(s) de formato · {Services.FabricaService.Duracion(r.MinPreparacion)} de preparación · {r.Atrasadas} orden(es) atrasada(s)";

    /// No guarda: prepara, el usuario lee la lectura y decide si aplica.
    [RelayCommand]
    private void Agrupar()
    {
        if (!PuedeOrdenar) { Estado = "Cambiar el orden pide el permiso de la planta."; return; }

        // Invalid or out-of-range input opens the panel with the message but leaves any earlier
        // proposal in _propuesta.
        if (!int.TryParse(VentanaTxt.Trim(), out int ventana) || ventana < 0 || ventana > 30)
        {
            AgruparLectura = "La ventana va de 0 a 30 días.";
            AgruparAbierto = true;
            return;
        }

        try
        {
            _propuesta = SecuenciaService.Agrupar(ventana);
            AgruparAntes = Txt(_propuesta.Antes);
            AgruparDespues = Txt(_propuesta.Despues);
            // The proposal is kept even without improvement; AplicarAgrupar ignores it in that
            // case.
            AgruparMejora = _propuesta.Mejora;
            AgruparLectura = _propuesta.Mejora
                ? $"Juntando las órdenes del mismo formato que se entregan a lo más {_propuesta.Ventana} día(s) después, "
                  + $"se ahorran {Services.FabricaService.Duracion(_propuesta.MinAhorrados)} de preparación sin atrasar más órdenes."
                : "No se encontró un orden con menos cambios que no atrase más órdenes. Prueba con una ventana más amplia o "
                  + "revisa los formatos de los productos.";
        }
        catch (Exception ex)
        {
            AgruparLectura = "No se pudo calcular: " + ex.Message;
            // After an error _propuesta may still hold an earlier proposal, which AplicarAgrupar
            // would save if it showed an improvement.
            AgruparMejora = false;
        }
        AgruparAbierto = true;
    }

    [RelayCommand]
    private void AplicarAgrupar()
    {
        // Saves exactly the order computed when Agrupar was pressed, not a recomputation with the
        // current window text.
        if (_propuesta is not { Mejora: true } p) return;
        SecuenciaService.Guardar(p.Orden);
        AgruparAbierto = false;
        Calcular();
        Estado = "";
    }

    [RelayCommand] private void CerrarAgrupar() => AgruparAbierto = false;

    // -------- formatos de los productos --------

    /// Las filas que se ven y editan — una por producto que pertenece a alguna orden de este plan.
    public System.Collections.ObjectModel.ObservableCollection<FormatoProductoRow> Formatos { get; } = new();

    /// Los que ya existen, para el desplegable de cada fila.
    public System.Collections.Generic.List<string> FormatosUsados { get; private set; } = new();

    [ObservableProperty] private bool _formatosAbierto;

    [RelayCommand]
    private void AbrirFormatos()
    {
        Formatos.Clear();
        foreach (var (id, codigo, nombre, formato) in SecuenciaService.ProductosConFormato())
        {
            Formatos.Add(new FormatoProductoRow
            {
                Id = id,
                Nombre = codigo.Length > 0 ? $"{nombre} · {codigo}" : nombre,
                Original = formato,
                Formato = formato,
            });
        }
        // Suggestions are deduplicated ignoring case, so "Caja" and "caja" appear once; empty
        // formats are left out.
        FormatosUsados = Formatos.Select(f => f.Formato).Where(f => f.Length > 0)
                                  .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f).ToList();
        OnPropertyChanged(nameof(FormatosUsados));
        FormatosAbierto = true;
    }

    [RelayCommand]
    private void GuardarFormatos()
    {
        // Sólo lo que se cambió — el resto se deja como está en la base.
        foreach (var f in Formatos.Where(f => f.Formato.Trim() != f.Original))
        {
            // The untrimmed value is passed on; comparison with Original uses the trimmed text, so
            // adding only spaces counts as no change.
            var err = SecuenciaService.FijarFormato(f.Id, f.Formato);
            if (err != null)
            {
                Estado = f.Nombre + ": " + err;
                // The panel stays open so the failing row can be corrected; Calcular is not run,
                // so the plan does not yet reflect the formats already saved.
                return; // lo que ya se había guardado de las anteriores queda; el usuario arregla y vuelve a guardar
            }
        }
        FormatosAbierto = false;
        // Only reached when every changed row saved without error.
        Calcular();  // recalcula el plan con los formatos nuevos
    }

    [RelayCommand] private void CerrarFormatos() => FormatosAbierto = false;
}
