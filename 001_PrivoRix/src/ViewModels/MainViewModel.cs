using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Services;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        private const int MaxResultadosMenu = 14;

        // === Campana de alertas de stock ===
        // Aquí se cuenta el *total* de productos en alerta — la campana debe decir "2" cuando
        // hay 2, no "2 críticos". El tope por grupo queda solo para no llenar la pantalla: se
        // recorta con un aviso, nunca en silencio.
        public const int TopePorGrupo = 50;

        [ObservableProperty] private bool _campanaAbierta;
        [ObservableProperty] private int _totalAlertas;
        [ObservableProperty] private int _totalCriticos;
        [ObservableProperty] private int _totalBajoMinimo;
        [ObservableProperty] private int _totalSobreMaximo;

        // La foto de alertas se rehace solo cuando cambia su firma o al pasar el tiempo del
        // recálculo forzado — no en cada latido de 20 s.
        private System.Threading.Timer? _relojCampana;

        private int _calculandoPlanta;

        [ObservableProperty] private NavItem? _selectedItem;
        [ObservableProperty] private ViewModelBase? _currentPage;

        // --- Nube: lo que aparece en la barra inferior ---
        [ObservableProperty] private bool _nubeConProblema;
        [ObservableProperty] private double _avanceNube;
        [ObservableProperty] private bool _nubeEnCurso;
        private readonly Action _onLogout;
        private System.Threading.Timer? _relojNube;
        private readonly Action<NubeService.Resultado>? _alSincronizar;
        private bool _refrescoPendiente;

        private System.Threading.Timer? _relojSolicitudesWeb;
        [ObservableProperty] private int _solicitudesWebPendientes;
        [ObservableProperty] private int _solicitudesWebMensajes;
        private Avalonia.Threading.DispatcherTimer? _relojPlanta;

        [ObservableProperty] private bool _menuOculto;

        [ObservableProperty] private PuestaEnMarchaViewModel? _puestaEnMarcha;
        [ObservableProperty] private bool _hayPuestaEnMarcha;

        [ObservableProperty] private bool _hayNovedades;

        // --- Actualizador automático ---
        [ObservableProperty] private bool _hayActualizacion;
        [ObservableProperty] private bool _descargando;
        private PrivoRix.Services.Actualizador.Info? _actualizacion;
        [ObservableProperty] private bool _actualizacionAuto;
        // Avance de la actualización automática (0..1).
        [ObservableProperty] private double _autoProgreso;

        private readonly Avalonia.Threading.DispatcherTimer _buzonArchivos;

        [ObservableProperty] private bool _paginaIndustria;
        private bool _navegandoPorEnlace;

        public bool HayBusqueda => BuscarMenu.Trim().Length > 0;
        public bool SinBusqueda => !HayBusqueda;
        public bool SinResultadosMenu => HayBusqueda && ResultadosMenu.Count == 0;

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void LimpiarBuscador() => BuscarMenu = "";

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AbrirResultado(ResultadoMenu r)
        {
            if (r == null) return;
            // The search is cleared before navigating, so the results list is emptied when the
            // page opens.
            BuscarMenu = "";
            AbrirAtajo(r.Item);
        }

        /// <summary>Desplaza la elección en los resultados. El desplazamiento recorta solo en
        /// los extremos, así que nunca se pierde la flechita.</summary>
        public void MoverEleccionMenu(int paso)
        {
            // On an empty list there is nothing to mark.
            if (ResultadosMenu.Count == 0) return;
            int i = ResultadosMenu.ToList().FindIndex(r => r.Elegido);
            // With nothing chosen, index 0 is the starting point. A step of +1 therefore lands on
            // the second item, and the clamp stops at both ends instead of wrapping.
            int nueva = Math.Clamp((i < 0 ? 0 : i) + paso, 0, ResultadosMenu.Count - 1);
            for (int j = 0; j < ResultadosMenu.Count; j++) ResultadosMenu[j].Elegido = (j == nueva);
        }

        /// <summary>Abre la opción elegida con flechita (si no hay ninguna elegida, la primera
        /// de la lista).</summary>
        public void AbrirElegidoMenu()
        {
            // When nothing is marked, the first result opens. An empty list opens nothing.
            var r = ResultadosMenu.FirstOrDefault(x => x.Elegido) ?? ResultadosMenu.FirstOrDefault();
            if (r != null) AbrirResultado(r);
        }

        /// <summary>La campana se muestra si la sesión puede ver compras, inventario, el reporte
        /// de stock mínimo o la planta.</summary>
        public bool CampanaVisible { get; private set; }

        /// <summary>La barrita de arriba sale cuando hay campana, página que se puede volver o
        /// solicitudes web — si no, se despeja todo el ancho de la ventana para la página.</summary>
        public bool BarraSuperiorVisible => CampanaVisible || PuedeVolver || HaySolicitudesWeb;

        /// <summary>¿Trae al menos un aviso la campana — de stock o de planta?</summary>
        public bool HayAlertas => TotalAlertas > 0 || AvisosPlanta.Count > 0;

        /// <summary>Ningún aviso de stock.</summary>
        public bool SinAlertas => TotalAlertas == 0;

        public bool HayCriticos => TotalCriticos > 0;
        public bool HayBajoMinimo => TotalBajoMinimo > 0;
        public bool HaySobreMaximo => TotalSobreMaximo > 0;

        /// <summary>Lo que ve la persona: el total de la campana. Si hay más de 99, "99+" — a
        /// esa altura importa la urgencia, no el número exacto.</summary>
        public string ContadorCampana
        {
            get
            {
                // The badge adds plant notices to the stock total, so it can exceed TotalAlertas.
                // Invariant culture keeps the digits the same in every locale.
                int n = TotalAlertas + AvisosPlanta.Count;
                return n > 99 ? "99+" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // Rojo cuando hay algo urgente (crítico de stock o planta con un aviso urgente);
        // ámbar si solo hay avisos menores.
        public IBrush ContadorFondo => (TotalCriticos > 0 || HayPlantaUrgente) ? BadgeRojo : BadgeAmbar;
        public IBrush ContadorTexto => (TotalCriticos > 0 || HayPlantaUrgente) ? TextoBlanco : TextoOscuroBadge;

        // Títulos de los grupos de la desplegable: dicen cuántos hay aunque la lista se recorte
        // al tope.
        public string TituloCriticos => $"Crítico ({TotalCriticos})";
        public string TituloBajoMinimo => $"Bajo mínimo ({TotalBajoMinimo})";
        public string TituloSobreMaximo => $"Sobre máximo ({TotalSobreMaximo})";

        public string AyudaCampana =>
            (TotalAlertas == 0 ? "Avisos de stock: todo en orden"
                : TotalAlertas == 1 ? "Avisos de stock: 1 producto fuera de sus niveles"
                : $"Avisos de stock: {TotalAlertas} productos fuera de sus niveles")
            + (ConPlanta ? (AvisosPlanta.Count == 0 ? " · Planta: todo en orden"
                : $" · Planta: {AvisosPlanta.Count} aviso(s)") : "");

        public string SucursalCampana => Session.SucursalNombre.Length > 0
            ? "Sucursal " + Session.SucursalNombre : "";

        /// <summary>Hay grupos recortados al tope: la cartelita lo avisa.</summary>
        public bool HayRecortadas => TotalCriticos > TopePorGrupo || TotalBajoMinimo > TopePorGrupo
            || TotalSobreMaximo > TopePorGrupo;

        public string TextoRecortadas =>
            $"Se muestran los primeros {TopePorGrupo} de cada grupo.";

        /// <summary>Desde los avisos se puede ir al estimador si la sesión tiene esa entrada.</summary>
        public bool PuedeVerEstimador => TieneEntrada("Estimador de compras");

        private void IniciarCampana()
        {
            // ConPlanta must be set before CampanaVisible, because plant permission alone is
            // enough to show the bell.
            ConPlanta = Session.FabricaActiva() && Session.IndustriaActiva() && Session.HasPerm("fab_planta");
            CampanaVisible = Session.HasPerm("compras_acceso") || Session.HasPerm("inv_consultar")
                || Session.HasPerm("rep_stock_minimo") || ConPlanta;
            OnPropertyChanged(nameof(CampanaVisible));
            OnPropertyChanged(nameof(BarraSuperiorVisible));
            // A session that cannot see the bell gets no timer and no first calculation.
            if (!CampanaVisible) return;
            RefrescarCampana(true);
            // Un latido cada 20 s: lee una "firma" y sale si no cambió nada.
            _relojCampana = new System.Threading.Timer(_ =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => RefrescarCampana()),
                null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
        }

        private void DetenerCampana()
        {
            _relojCampana?.Dispose();
            _relojCampana = null;
        }

        /// <summary>Recalcula y arma los tres grupos según los productos y niveles en vivo.
        /// Sin <paramref name="forzar"/>, salta si nada relevante cambió desde el cálculo anterior.</summary>
        public void RefrescarCampana(bool forzar = false)
        {
            // With no database file there is nothing to read, so the current counts are kept as
            // they are.
            if (!CampanaVisible || !System.IO.File.Exists(Db.DbPath)) return;
            try
            {
                // Plant notices refresh on the same beat, without forcing. RefrescarPlanta applies
                // its own time limit.
                RefrescarPlanta(forzar);
                long sucursal = Session.SucursalId;
                string firma = AlertasStockService.Firma(sucursal);
                // When not forced, the recalculation is skipped while the signature is unchanged
                // and the forced-recalculation period has not passed. Any change to the signature,
                // or the period expiring, rebuilds the whole snapshot.
                if (!forzar && firma == _firmaCampana
                    && DateTime.Now - _ultimaCampana < RecalculoForzado) return;
                // The signature and time are saved before calculating. If Calcular then throws,
                // the next beat with the same signature still skips until the period runs out.
                _firmaCampana = firma;
                _ultimaCampana = DateTime.Now;
                var lista = AlertasStockService.Calcular(sucursal);
                bool ficha = TieneEntrada("Productos");
                // The totals count every alert before the per-group cap. The bell and the group
                // titles keep the true numbers even when the lists are cut to TopePorGrupo.
                TotalCriticos = lista.Count(a => a.Tipo == TipoAlertaStock.Critico);
                TotalBajoMinimo = lista.Count(a => a.Tipo == TipoAlertaStock.BajoMinimo);
                TotalSobreMaximo = lista.Count(a => a.Tipo == TipoAlertaStock.SobreMaximo);
                IReadOnlyList<AlertaStockFila> Pkt(TipoAlertaStock t) => lista
                    .Where(a => a.Tipo == t).Take(TopePorGrupo)
                    .Select(a => new AlertaStockFila(a, ficha)).ToList();
                AlertasCriticas = Pkt(TipoAlertaStock.Critico);
                AlertasBajoMinimo = Pkt(TipoAlertaStock.BajoMinimo);
                AlertasSobreMaximo = Pkt(TipoAlertaStock.SobreMaximo);
                // TotalAlertas is set after the three groups are filled.
                TotalAlertas = lista.Count;
            }
            catch (Exception ex) { Bitacora.Escribir("Campana de stock", ex); }
        }

        /// <summary>Al activarse la campana, la refresca si algo cambió.</summary>
        public void CampanaAlActivar()
        {
            RefrescarCampana();
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AlternarCampana()
        {
            // Both lists are refreshed only when opening. Plant is forced so the dropdown shows
            // current notices, while stock still skips if its signature is unchanged.
            if (!CampanaAbierta)
            {
                RefrescarCampana();
                RefrescarPlanta(true);
            }
            CampanaAbierta = !CampanaAbierta;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void CerrarCampana() => CampanaAbierta = false;

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void VerEstimador()
        {
            CampanaAbierta = false;
            IrA("Estimador de compras");
        }

        /// <summary>Clic en un producto de la lista: cierra la desplegable y abre la ficha.</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AbrirFichaAlerta(AlertaStockFila fila)
        {
            if (fila == null) return;
            CampanaAbierta = false;
            AbrirFichaProducto(fila.ProductoId);
        }

        /// <summary>Abre la ficha de un producto dentro de Productos.</summary>
        public void AbrirFichaProducto(long productoId)
        {
            // Without a Productos entry the click does nothing.
            if (!TieneEntrada("Productos")) return;
            IrA("Productos");
            // The record opens only if navigation actually left Productos as the current page.
            if (CurrentPage is ProductosViewModel vm)
                vm.AbrirFichaPorId(productoId);
        }

        // ===== Planta / Producción =====
        public bool ConPlanta { get; private set; }

        /// <summary>Hay avisos de planta para esta sesión.</summary>
        public bool HayAvisosPlanta => AvisosPlanta.Count > 0;
        /// <summary>Hay al menos un aviso urgente.</summary>
        public bool HayPlantaUrgente => AvisosPlanta.Any(a => a.A.Urgente);
        public string TituloPlanta => $"Planta ({AvisosPlanta.Count})";
        public string TituloCampana => ConPlanta ? "Avisos" : "Avisos de stock";

        /// <summary>Recalcula los avisos de planta en segundo plano. Sin <paramref name="forzar"/>,
        /// a lo sumo una vez por período de recálculo forzado; nunca dos cálculos a la vez.</summary>
        public void RefrescarPlanta(bool forzar = false)
        {
            if (!ConPlanta) return;
            if (!forzar && DateTime.Now - _ultimaPlanta < RecalculoForzado) return;
            // Only one plant calculation runs at a time. Exchange sets the flag to 1 and returns
            // the old value, so a second caller that sees 1 leaves without queuing anything. The
            // flag is cleared in the finally block below, even when the service throws.
            if (System.Threading.Interlocked.Exchange(ref _calculandoPlanta, 1) == 1) return;
            // The time is stamped before the work starts. A failed calculation still waits a full
            // period before the next unforced try.
            _ultimaPlanta = DateTime.Now;
            // Si la base no contesta, la campana sigue andando con la lista vacía.
            System.Threading.Tasks.Task.Run(() =>
            {
                System.Collections.Generic.List<AvisosIndustriaService.Aviso> lista;
                try { lista = AvisosIndustriaService.Calcular(null, true); }
                catch (Exception ex) { Bitacora.Escribir("Campana de planta", ex); lista = new(); }
                finally { System.Threading.Interlocked.Exchange(ref _calculandoPlanta, 0); }
                // AvisosPlanta is set back on the UI thread, because it feeds bound properties. An
                // empty list is still posted after a failure, which clears any old plant notices.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    AvisosPlanta = lista.Select(a => new AvisoPlantaFila(a, TieneEntrada(a.Destino))).ToList());
            });
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void AbrirAvisoPlanta(AvisoPlantaFila fila)
        {
            // Notices whose destination is not in this session's menu cannot be opened.
            if (fila == null || !fila.PuedeIr) return;
            CampanaAbierta = false;
            IrA(fila.A.Destino);
        }

        // === Práctica ===
        public bool EsPractica => PlantaPractica.Activa;
        public string PracticaDesde
        {
            get
            {
                var d = PlantaPractica.PreparadaEl();
                // When there is no preparation date, the text is empty.
                return d == null ? "" : $"Armada el {d:dd-MM-yyyy HH:mm}.";
            }
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void EmpezarPracticaDeNuevo() => IrA("Planta de práctica");

        // === Topbar (usuario + nube + versión) ===
        public string VersionLabel => "v" + Licencia.VersionApp();
        public string UsuarioLabel => Session.NombreCompleto.Length > 0
            ? Session.NombreCompleto : Session.Usuario;
        public string SucursalLabel => Session.SucursalNombre;
        /// <summary>
        /// An empty name and user shows "?" as the initial.
        /// </summary>
        public string UsuarioInicial => UsuarioLabel.Length > 0
            ? UsuarioLabel.Substring(0, 1).ToUpperInvariant() : "?";

        public bool NubeVisible => EstadoNube.Length > 0;

        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute] private bool _puedeVolver;
        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute] private bool _puedeAvanzar;
        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute] private bool _hayVariasAtras;
        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute] private bool _hayVariasAdelante;
        /// <summary>Marca de permiso "solo administrador" en el menú.</summary>
        public const string SoloAdministrador = "\u0001rol_administrador";

        private bool _navegoEnEsteClic;
        private NavItem? _ultimaConPagina;
        private bool _restaurandoSeleccion;
        private bool _abrirDiferido;
        private const int PaginasRecientes = 4;
        public const int MaxAtajosTelefono = 12;

        /// <summary>Pasa el estado del motor de la nube a la barra inferior.</summary>
        private void RefrescarEstadoNube()
        {
            // While not connected, the engine's counters are not read. Only pending work is
            // reported, otherwise the cloud area is cleared.
            if (!NubeService.Conectada)
            {
                // Sin conexión pero hay trabajo esperando: la barra lo cuenta igual.
                if (NubePendiente.Hay && NubePendiente.Estado.Length > 0)
                {
                    EstadoNube = NubePendiente.ConProblema ? "Nube: reintentando la conexión" : "Nube: conectando…";
                    NubeConProblema = NubePendiente.ConProblema;
                    NubeEnCurso = !NubePendiente.ConProblema;
                    // No progress figure is available before connecting, so the bar starts at 0.
                    AvanceNube = 0d;
                    DetalleNube = NubePendiente.EstadoConTiempo()
                        + "\nPuedes trabajar normalmente: lo que registres queda guardado en"
                        + " este equipo y sube a la nube cuando termine de conectarse.";
                }
                else { EstadoNube = ""; NubeConProblema = false; NubeEnCurso = false; }
                return;
            }
            long enEspera = NubeService.EnEspera();
            var vista = ComponerEstadoNube(
                NubeService.FallasSeguidas,
                NubeService.AvanceRecepcion, NubeService.RecibirTotal, NubeService.PorRecibir,
                enEspera,
                NubeService.AvanceSubida(enEspera),
                NubeService.UltimaVez,
                NubeService.CadaSegundos,
                NubeService.UltimoError,
                NubeService.AppAntigua,
                NubeService.RevisandoTodo,
                NubeService.AvisoRevision);
            NubeConProblema = vista.ConProblema;
            EstadoNube = vista.Estado;
            // Progress is only updated while work is in progress. When idle, the last value stays
            // and the bar is hidden through NubeEnCurso.
            if (vista.EnCurso) AvanceNube = vista.Avance;
            NubeEnCurso = vista.EnCurso;
            DetalleNube = vista.Detalle;
        }

        /// <summary>Rótulo + cartel de la nube a partir del estado real del motor. Si el último
        /// turno recibió datos y empujó cosas al mismo tiempo, la recepción manda el rótulo.</summary>
        public static VistaNube ComponerEstadoNube(
            int fallasSeguidas, double? recepcion, long recibirTotal, long porRecibir,
            long pendientes, double? subida,
            DateTime? ultimaVez, int cadaSegundos, string? ultimoError,
            bool appAntigua = false, bool revisandoTodo = false,
            string? avisoRevision = null)
        {
            string latEnCurso = $"Tus cambios se suben al instante y cada {cadaSegundos} segundos se revisa si hay novedades de los otros equipos.";
            string ultima = ultimaVez.HasValue ? $"\nÚltima vuelta completa: {ultimaVez.Value:HH:mm:ss}." : "";
            // The checks run in a fixed order and the first match wins: outdated app, full review,
            // review notice, three failures, receiving, uploading, up to date. Receiving therefore
            // overrides uploading, as the summary says.
            if (appAntigua)
                return new VistaNube(
                    "Hay una versión nueva de Gescom. Actualiza para seguir sincronizando.", true, false, 0,
                    "La nube pide una versión más nueva de Gescom que la de este equipo. No se pierde nada:"
                    + " lo que registres queda guardado aquí y se sube solo cuando actualices"
                    + " (Configuración → Parámetros → Actualizaciones)." + ultima);
            if (revisandoTodo)
            {
                string pct = recepcion.HasValue ? $" · {recepcion.Value * 100:0} %" : "…";
                // Records already received equal the total minus what is still to arrive. The
                // count is left out while the review has no progress value yet.
                string cuenta = recepcion.HasValue ? $"{recibirTotal - porRecibir:N0} de {recibirTotal:N0} registros. " : "";
                return new VistaNube(
                    "Revisando toda la información de la empresa" + pct, false, true, recepcion.GetValueOrDefault() * 100,
                    $"Se está revisando todo lo que la empresa tiene en la nube y se corrige lo que esté distinto en este equipo: {cuenta}Mientras tanto puedes seguir trabajando.\n" + latEnCurso);
            }
            if (avisoRevision?.Length > 0)
                return new VistaNube(avisoRevision, false, false, 0,
                    "Se volvió a recibir toda la información de la empresa desde la nube y se comparó con la de este equipo. Lo que la nube ya no tenía y aquí no estaba por subir se quitó; lo demás quedó igual." + ultima);
            // Tras tres fallas seguidas se muestra el corte de frente.
            if (fallasSeguidas >= 3)
                return new VistaNube(
                    "Sin conexión · se reintenta solo", true, false, 0,
                    "No se pudo hablar con la nube en las últimas vueltas. Lo que registres queda"
                    + " guardado aquí y se sube solo al volver la conexión." + ultima
                    + (ultimoError?.Length > 0 ? "\nMotivo: " + ultimoError : ""));
            if (recepcion.HasValue)
            {
                double avance = recepcion.Value;
                long recibidos = recibirTotal - porRecibir;
                return new VistaNube(
                    $"Recibiendo datos · {avance * 100:0} %", false, true, avance * 100,
                    $"Recibiendo lo de los otros equipos: {recibidos:N0} de {recibirTotal:N0} registros. "
                    + "Mientras tanto puedes seguir trabajando; las consultas se completan a medida que llegan.\n"
                    + latEnCurso);
            }
            if (pendientes > 0)
            {
                // When there is no upload fraction, 1 is used. That makes the total 0, so the
                // label falls back to "Subiendo N cambios", while the bar gets 0 from
                // GetValueOrDefault.
                double fraccion = subida ?? 1d;
                // This rebuilds the batch size from the work still pending and the fraction
                // already done. For example, 600 pending at 0.75 gives 600 / 0.25 = 2400 in total,
                // shown as "Subiendo 1,800 de 2,400 · 75 %". A fraction of 1 or more yields 0,
                // which forces the plain count.
                long totalSubida = fraccion < 1 ? (long)Math.Round(pendientes / (1 - fraccion)) : 0;
                // The "x of y" form only appears for batches of 500 or more, and only when the
                // rebuilt total is larger than what is pending. Otherwise the label shows just the
                // pending count, with a singular form for 1.
                string subCuenta = pendientes >= 500 && totalSubida > pendientes
                    ? $"Subiendo {totalSubida - pendientes:N0} de {totalSubida:N0} · {fraccion * 100:0} %"
                    : pendientes == 1 ? "Subiendo 1 cambio" : $"Subiendo {pendientes:N0} cambios";
                return new VistaNube(subCuenta, false, true, subida.GetValueOrDefault() * 100,
                    $"Quedan {pendientes:N0} cambios de este equipo por subir a la nube.\n"
                    + latEnCurso + ultima);
            }
            return new VistaNube(
                ultimaVez.HasValue ? "Al día · " + ultimaVez.Value.ToString("HH:mm") : "Conectando…",
                false, false, 0,
                "Este equipo tiene todo lo de la nube y la nube tiene todo lo de este equipo.\n"
                + latEnCurso + ultima);
        }

        private void PedirRefrescoPlanta()
        {
            // Changes are ignored unless the page on screen watches a plant table.
            if (!PaginaMiraPlanta) return;
            if (_relojPlanta == null)
            {
                _relojPlanta = new Avalonia.Threading.DispatcherTimer(
                    TimeSpan.FromSeconds(1), Avalonia.Threading.DispatcherPriority.Background, (_, _) =>
                {
                    // The timer fires once per request. Each tick stops it, and a later
                    // PedirRefrescoPlanta starts it again.
                    _relojPlanta.Stop();
                    // The page may have changed during the second of waiting, so the page type and
                    // what it watches are checked again before refreshing.
                    if (CurrentPage is not IEnVivo v || !PaginaMiraPlanta) return;
                    if (v.PuedeRefrescarSolo) v.Refrescar();
                    else _refrescoPendiente = true;
                });
            }
            // Stop followed by Start restarts the one-second countdown. A burst of plant changes
            // closer together than a second ends in a single refresh.
            _relojPlanta.Stop();
            _relojPlanta.Start();
        }

        /// <summary>La página que se está viendo mira alguna tabla de la planta.</summary>
        public bool PaginaMiraPlanta => CurrentPage is IEnVivo v && v is not TerminalPlantaViewModel
            && v.TablasQueMira.Any(TablasPlanta.Contains);
    }
}
